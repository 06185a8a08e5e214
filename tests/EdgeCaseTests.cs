/*
 * Pins down the edge cases the page tests rely on: converting and comparing posted strings,
 * building and reading back state keys, where navigation stops, what an unknown table returns, one
 * post per page, a vanished current object, apply and undo. Each test drives Browser requests
 * against the three seeded customers.
 */
using System;
using System.Collections.Specialized;
using System.Web.UI.WebControls;
using Elrevia.Eco.Handles;
using Elrevia.Eco.Services;
using Xunit;

namespace Elrevia.Data.Web.Eco.Tests
{
	/// <summary>
	/// The edge cases that navigation, posts, apply and undo rest on.
	/// </summary>
	public class EdgeCaseTests
	{
		public EdgeCaseTests() {
			// xUnit creates a new instance for each test, so each test starts from a freshly
			// seeded store.
			Shop.Seed();
		}

		[Fact]
		public void ValuesCompareAsTheirTypeAndKeysReadBack() {
			// Null matches an empty string but not "0" as Int32. "10.00" equals 10.0 as a nullable
			// double, "abc" never does, and strings compare case-sensitively.
			Assert.True(ClassUtils.CompareObjects(null, "", "System.String"));
			Assert.False(ClassUtils.CompareObjects(null, "0", "System.Int32"));
			Assert.True(ClassUtils.CompareObjects(10.0, "10.00", typeof(double?).ToString()));
			Assert.False(ClassUtils.CompareObjects(10.0, "abc", "System.Double"));
			Assert.False(ClassUtils.CompareObjects("abc", "ABC", "System.String"));
			Assert.Null(ClassUtils.ObjectFromString(typeof(double?), ""));
			Assert.Equal("", ClassUtils.ObjectFromString(typeof(string), ""));
			Assert.Equal(12, ClassUtils.ObjectFromString(typeof(int), "12"));

			// Row 3 and column 1 read back with an empty type. A key with a fourth part yields
			// that part as the type.
			string key = ClassUtils.GenKeyName("DbxDelta", "ehOrders", 3, 1, "x", new int[] { 0, 3 });
			Assert.StartsWith("DbxDeltaehOrders:", key);
			string table, type;
			int row, col;
			ClassUtils.GetRowColFromKey(key, out table, out row, out col, out type);
			Assert.Equal("ehOrders 3 1 ", table + " " + row + " " + col + " " + type);
			ClassUtils.GetRowColFromKey("DbxDeltaehOrders:2:-1:dbxDelete", out table, out row, out col, out type);
			Assert.Equal("ehOrders 2 -1 dbxDelete", table + " " + row + " " + col + " " + type);

			// The ignore-nulls flag and the suffix each change the key, so each kind of total
			// keeps its own entry.
			string sum = ClassUtils.GenKeyForAggregate("ehOrders", "Amount", false, "_AggTotal");
			Assert.Contains("_AggsehOrders:Amount", sum);
			Assert.NotEqual(sum, ClassUtils.GenKeyForAggregate("ehOrders", "Amount", true, "_AggTotal"));
			Assert.NotEqual(sum, ClassUtils.GenKeyForAggregate("ehOrders", "Amount", false, "_AggAvg"));
		}

		[Fact]
		public void NavigationStopsAtTheEndsAndANonNumericGoToIsIgnored() {
			Browser b = new Browser();
			b.Register = p => p.DB.RegisterGoToControl(new TextBox { ID = "row" }, new Button { ID = "go" }, "ehCustomers");
			b.Open();
			// Rows run from 0 to 2. Prev at row 0 and next at row 2 change nothing, and a
			// non-numeric go-to keeps row 2.
			Assert.Equal(0, b.Post("prev", "x").Row("ehCustomers"));
			b.Post("last", "x");
			Assert.Equal(2, b.Post("next", "x").Row("ehCustomers"));
			Assert.Equal(2, b.Post("row", "one", "go", "x").Row("ehCustomers"));
		}

		[Fact]
		public void AnUnknownTableHasNoRowsAndNoErrors() {
			ShopPage page = new Browser().Open();
			Assert.Equal(-1, page.Count("Source"));
			Assert.Null(page.Value("nothing", "Name"));
			Assert.Null(page.DB.GetTableOrView(page, "nothing"));
			Assert.Null(page.DB.GetErrorHtml(page, null));
			Assert.Equal("", page.DB.GetErrorHtml(page, "ehCustomers"));
		}

		[Fact]
		public void APostIsAppliedOncePerRequest() {
			ShopPage page = new Browser().Open();
			page.DB.RegisterNextControl(new Button { ID = "next" }, "ehCustomers");
			IPageStateManager manager = page.Source;
			// The first call takes this page's post. The later call, which carries next, is
			// refused, so the row stays 0.
			Assert.True(manager.SetChangedValues(page, new NameValueCollection(), null));
			NameValueCollection post = new NameValueCollection { { "next", "x" } };
			page.DB.SetNavigationControls(page, post);
			Assert.False(manager.SetChangedValues(page, post, null));
			Assert.Equal(0, page.Row("ehCustomers"));
		}

		[Fact]
		public void WhenTheCurrentObjectIsGoneTheFirstRowIsTaken() {
			Browser b = new Browser();
			b.Open();
			b.Post("next", "x");
			Browser other = new Browser();
			other.Open();
			other.Post("next", "x");
			// The other visitor deletes Bob, the row b shows. B's next request then falls back to
			// the first row, Ann.
			other.Post("del", "x");
			ShopPage page = b.Post("x", "y");
			Assert.Equal("Ann", page.Value("ehCustomers", "Name"));
		}

		[Fact]
		public void ApplyKeepsWhatItsHandlerSavedAndDropsThePendingChanges() {
			Browser b = new Browser(false);
			// With AutoUpdate off, only the handler's save writes the session's space to the
			// store. The edit is then stored, still shown and no longer pending.
			b.Register = p => p.Source.OnApplyChangesRequest += (s, e) => Shop.Save(p.rhRoot.EcoSpace);
			b.Open();
			b.Edit("ehCustomers", "City", "Paris");
			ShopPage page = b.Post("apply", "x");
			Assert.Equal("Ann/Paris,Bob/Rome,Cid/Bern", Shop.Stored());
			Assert.Equal("Paris", page.Value("ehCustomers", "City"));
			Assert.False(page.DB.HasDelta(page, "ehCustomers"));
		}

		[Fact]
		public void UndoingADeleteBringsTheRowBack() {
			Browser b = new Browser(false);
			b.Open();
			// Deleting Ann leaves 2 rows. Undo restores her at row 0, and the store, untouched
			// with AutoUpdate off, still holds all three.
			Assert.Equal(2, b.Post("del", "x").Count("ehCustomers"));
			ShopPage page = b.Post("undo", "x");
			Assert.Equal(3, page.Count("ehCustomers"));
			Assert.Equal("Ann", page.Value("ehCustomers", "Name"));
			Assert.Equal("Ann/Oslo,Bob/Rome,Cid/Bern", Shop.Stored());
		}
	}
}
