// Plain stand-in for the Universal Image Loader binding (Com.Nostra13.Universalimageloader):
// it downloads nothing. "Displaying" a URL on an ImageView records which URL the view shows,
// so a run or a test can read it back (ImageLoader.UrlShownBy / ImageLoader.Shown).
using System.Collections.Generic;
using Android.Content;
using Android.Widget;
using Com.Nostra13.Universalimageloader.Cache.Memory;
using Com.Nostra13.Universalimageloader.Core.Assist;

namespace Com.Nostra13.Universalimageloader.Cache.Memory
{
	public interface IMemoryCache { }
}

namespace Com.Nostra13.Universalimageloader.Cache.Memory.Impl
{
	public class LruMemoryCache : Java.Lang.Object, IMemoryCache
	{
		public LruMemoryCache (int maxSize) { MaxSize = maxSize; }
		public int MaxSize { get; }
	}
}

namespace Com.Nostra13.Universalimageloader.Core.Assist
{
	public enum ImageScaleType { None, NoneSafe, InSampleInt, InSamplePowerOf2, Exactly, ExactlyStretched }
}

namespace Com.Nostra13.Universalimageloader.Core
{
	public class DisplayImageOptions : Java.Lang.Object
	{
		public bool CacheInMemory { get; private set; }
		public bool CacheOnDisc { get; private set; }
		public ImageScaleType ImageScaleType { get; private set; }

		public class Builder : Java.Lang.Object
		{
			readonly DisplayImageOptions o = new DisplayImageOptions ();
			public Builder CacheInMemory (bool on) { o.CacheInMemory = on; return this; }
			public Builder CacheOnDisc (bool on) { o.CacheOnDisc = on; return this; }
			public Builder ImageScaleType (ImageScaleType type) { o.ImageScaleType = type; return this; }
			public DisplayImageOptions Build () { return o; }
		}
	}

	public class ImageLoaderConfiguration : Java.Lang.Object
	{
		public Context Context { get; private set; }
		public int DiscCacheSize { get; private set; }
		public int MemoryCacheSize { get; private set; }
		public IMemoryCache MemoryCache { get; private set; }
		public DisplayImageOptions DefaultDisplayImageOptions { get; private set; }

		public class Builder : Java.Lang.Object
		{
			readonly ImageLoaderConfiguration c = new ImageLoaderConfiguration ();
			public Builder (Context context) { c.Context = context; }
			public Builder DiscCacheSize (int bytes) { c.DiscCacheSize = bytes; return this; }
			public Builder MemoryCacheSize (int bytes) { c.MemoryCacheSize = bytes; return this; }
			public Builder MemoryCache (IMemoryCache cache) { c.MemoryCache = cache; return this; }
			public Builder DefaultDisplayImageOptions (DisplayImageOptions options) { c.DefaultDisplayImageOptions = options; return this; }
			public ImageLoaderConfiguration Build () { return c; }
		}
	}

	public class ImageLoader : Java.Lang.Object
	{
		static readonly ImageLoader instance = new ImageLoader ();
		static readonly Dictionary<ImageView, string> shown = new Dictionary<ImageView, string> (ReferenceEqualityComparer.Instance);

		public static ImageLoader Instance { get { return instance; } }

		public ImageLoaderConfiguration Configuration { get; private set; }
		public int MemoryCacheClears { get; private set; }

		/// <summary>Every view that was given a URL, with the URL it shows now.</summary>
		public static IReadOnlyDictionary<ImageView, string> Shown {
			get { lock (shown) return new Dictionary<ImageView, string> (shown, ReferenceEqualityComparer.Instance); }
		}

		public static string UrlShownBy (ImageView view)
		{
			lock (shown) return view != null && shown.TryGetValue (view, out var url) ? url : null;
		}

		public void Init (ImageLoaderConfiguration configuration)
		{
			// Each call replaces the configuration and null is accepted, unlike Universal Image
			// Loader, which throws on null and ignores a second init.
			Configuration = configuration;
		}

		public void DisplayImage (string uri, ImageView imageView)
		{
			// A null view is ignored and no Init is needed first, unlike Universal Image Loader,
			// which throws for a null view or before init.
			if (imageView == null) return;
			lock (shown) shown [imageView] = uri;
		}

		public void ClearMemoryCache ()
		{
			// Only counts calls, since nothing is ever cached to clear.
			MemoryCacheClears++;
		}
	}
}
