namespace Zalrafen.Kernel.CModel
{
	public static class ClassIconProviderExtensions
	{
		/// <summary>The class icon of <typeparamref name="T"/>.</summary>
		public static System.Drawing.Image GetClassIcon<T>(this IClassIconProvider provider)
		{
			return provider.GetClassIcon(typeof(T));
		}
	}
}
