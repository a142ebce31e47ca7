namespace Jalvotec.Droid
{
	/// <summary>
	/// Adds nothing to BaseActivity. Subclasses get that base behaviour through this type.
	/// </summary>
	public abstract class OrgModifyingActivity : BaseActivity
	{
		protected OrgModifyingActivity() : base()
		{
		}
	}
}
