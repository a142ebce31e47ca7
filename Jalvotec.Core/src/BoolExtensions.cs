// ReSharper disable once CheckNamespace
namespace Jalvotec.Core
{
	public static class BoolExtensions
	{
		/// <summary>
		/// true maps to Success and false to Failed; no other status can come out of this.
		/// </summary>
		public static ProcessStatus ToStatus(this bool @this)
		{
			return @this ? ProcessStatus.Success : ProcessStatus.Failed;
		}
	}
}
