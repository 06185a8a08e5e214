using System.ComponentModel;
using System.Drawing.Design;
using System.Resources;

namespace Elrevia.Data.Web
{
	/// <summary>
	/// The library's texts, from the embedded string resource BdwResources.resx.
	/// </summary>
	public static class BdwResources
	{
		private static readonly ResourceManager FResources = new ResourceManager("Elrevia.Data.Web.BdwResources", typeof(BdwResources).Assembly);

		public static string GetString( string name ) {
			return FResources.GetString(name);
		}
	}

	/// <summary>
	/// A property category whose text comes from BdwResources.
	/// </summary>
	public class LocalizableCategoryAttribute : CategoryAttribute
	{
		public LocalizableCategoryAttribute( string category ) : base(category) {}

		protected override string GetLocalizedString( string value ) {
			return BdwResources.GetString(value);
		}
	}

	/// <summary>
	/// The editor named on a data source's DataSource property. That property is read-only, so the
	/// designer shows its value and offers no edit.
	/// </summary>
	public class DataSourceEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context ) {
			return UITypeEditorEditStyle.None;
		}
	}
}
