/*
 * Callback that receives this app's version and the store's version, so that an update can be
 * offered.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Jalvotec.Core;
using Android.Support.V4.App;


namespace Jalvotec.Droid
{
    public interface IUpdateCheckerCallback
    {
        void OfferUpdate(string thisVersion, string googlePlayVersion);
    }
}
