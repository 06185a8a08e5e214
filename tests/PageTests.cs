/*
 * Exercises a page through its EcoDataSource, request by request: opening tables, navigation kept
 * across requests, go-to and locate controls, and edits saved at once or held pending. It also
 * covers inserts, deletes, undo, events, master-detail rows, aggregates, errors, grid posts,
 * design-time binding and disposal. Every test starts from Ann/Oslo with orders 10 and 20,
 * Bob/Rome with 5, and Cid/Bern with none. A Browser's requests share its session, and Post
 * registers the standard buttons before posting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Web.UI.WebControls;
using Elrevia.Eco.Handles;
using Xunit;
using WinForms = System.Windows.Forms;

namespace Elrevia.Data.Web.Eco.Tests
{
	/// <summary>
	/// What a page does through the data source, each request a new page over one session.
	/// </summary>
	public class PageTests
	{
		/// <summary>
		/// Reseeds before every test, because xUnit builds the class anew for each test.
		/// </summary>
		public PageTests() {
			Shop.Seed();
		}

		[Fact]
		public void OpensATableByItsHandlesFieldName() {
			ShopPage page = new Browser().Open();
			// With AutoUpdate on, the page never sets a space, yet the root handle holds an active
			// ShopSpace. That space opens at row 0 on Ann.
			Assert.True(page.rhRoot.EcoSpace is ShopSpace && page.rhRoot.EcoSpace.Active);
			Assert.Equal(3, page.Count("ehCustomers"));
			Assert.Equal(0, page.Row("ehCustomers"));
			Assert.Equal("Ann", page.Value("ehCustomers", "Name"));
			Assert.Equal("Oslo", page.Value("ehCustomers", "City"));
		}

		[Fact]
		public void NavigatesAndKeepsTheRowForTheNextRequest() {
			Browser b = new Browser();
			List<string> scrolls = new List<string>();
			// Register runs only on posted pages, so Open adds no handler. Each of the four moves
			// raises one scroll, recorded as prior>current, and the plain Open still reads row 1
			// from the session.
			b.Register = p => p.Source.OnScroll += (s, e) => scrolls.Add(e.TableName + " " + e.PriorRow + ">" + e.CurrentRow);
			b.Open();
			Assert.Equal("Bob", b.Post("next", "x").Value("ehCustomers", "Name"));
			Assert.Equal(1, b.Open().Row("ehCustomers"));
			Assert.Equal(2, b.Post("last", "x").Row("ehCustomers"));
			Assert.Equal(1, b.Post("prev", "x").Row("ehCustomers"));
			Assert.Equal(0, b.Post("first", "x").Row("ehCustomers"));
			Assert.Equal(new[] { "ehCustomers 0>1", "ehCustomers 1>2", "ehCustomers 2>1", "ehCustomers 1>0" }, scrolls);
		}

		[Fact]
		public void GoesToARowFromAValueBoxOrAListBox() {
			Browser b = new Browser();
			ListBox names = new ListBox { ID = "names" };
			names.Items.Add("Ann");
			names.Items.Add("Bob");
			names.Items.Add("Cid");
			b.Register = p => {
				// The text box gives a zero-based row, so 2 reaches Cid when go is posted. The
				// list box is both value and trigger, so posting its value alone moves to Bob.
				p.DB.RegisterGoToControl(new TextBox { ID = "row" }, new Button { ID = "go" }, "ehCustomers");
				p.DB.RegisterGoToControl(names, names, "ehCustomers");
			};
			b.Open();
			Assert.Equal("Cid", b.Post("row", "2", "go", "x").Value("ehCustomers", "Name"));
			Assert.Equal("Bob", b.Post("names", "Bob").Value("ehCustomers", "Name"));
		}

		[Fact]
		public void EditsTheRowThePageShowedAndSavesAtOnceWithAutoUpdate() {
			Browser b = new Browser();
			b.Open();
			b.Post("next", "x");
			// The edit and a next share one post. The new city lands on Bob, the row the page
			// showed, and is saved at once; the page then moves on to Cid.
			ShopPage page = b.Edit("ehCustomers", "City", "Paris", "next", "x");
			Assert.Equal("Ann/Oslo,Bob/Paris,Cid/Bern", Shop.Stored());
			Assert.False(page.DB.HasDelta(page, "ehCustomers"));
			Assert.Equal("Cid", page.Value("ehCustomers", "Name"));
		}

		[Fact]
		public void KeepsAnEditPendingWithAutoUpdateOff() {
			// With AutoUpdate off, the edit lives only in the session's space: it is shown and
			// pending, but not stored.
			Browser b = new Browser(false);
			b.Open();
			ShopPage page = b.Edit("ehCustomers", "City", "Paris");
			Assert.Equal("Paris", page.Value("ehCustomers", "City"));
			Assert.True(page.DB.HasDelta(page, "ehCustomers"));
			Assert.Equal("Ann/Oslo,Bob/Rome,Cid/Bern", Shop.Stored());
		}

		[Fact]
		public void InsertsAndDeletesRows() {
			Browser b = new Browser();
			b.Open();
			b.Post("next", "x");
			// Deleting Bob leaves Ann and Cid. An insert made at the last row becomes row 2 and is
			// stored at once with an empty name and city.
			ShopPage page = b.Post("del", "x");
			Assert.Equal(2, page.Count("ehCustomers"));
			Assert.Equal("Cid", b.Post("last", "x").Value("ehCustomers", "Name"));
			page = b.Post("ins", "x");
			Assert.Equal(3, page.Count("ehCustomers"));
			Assert.Equal(2, page.Row("ehCustomers"));
			Assert.Equal("Ann/Oslo,Cid/Bern,/", Shop.Stored());
			b.Post("first", "x");
			// The field's value names the row, so row 2, the new customer, is deleted even though
			// the page is on row 0.
			b.Post("ehCustomers:_DeleteRow", "2");
			Assert.Equal("Ann/Oslo,Cid/Bern", Shop.Stored());

			page = b.Open();
			// InsertRow on the detail adds an order to the current customer, Ann, making 3.
			// Deleting row 0 then drops Ann10, leaving Ann20 and the new order with no product.
			page.Source.InsertRow(page, "ehOrders");
			List<Order> orders = ((Customer)page.chCustomer[0]).Orders;
			Assert.Equal(3, orders.Count);
			page.Source.DeleteRow(page, "ehOrders", 0);
			Assert.Equal(new[] { "Ann20", null }, orders.ConvertAll(o => o.Product));
		}

		[Fact]
		public void UndoesTheLatestAndAllPendingChanges() {
			Browser b = new Browser(false);
			b.Open();
			// Each Edit is its own post. Undo reverts only the latest change, the name; undoall
			// reverts the city and leaves nothing pending. An insert is undone the same way, going
			// from 4 rows back to 3.
			b.Edit("ehCustomers", "City", "Paris");
			b.Edit("ehCustomers", "Name", "Ada");
			ShopPage page = b.Post("undo", "x");
			Assert.Equal("Ann", page.Value("ehCustomers", "Name"));
			Assert.Equal("Paris", page.Value("ehCustomers", "City"));
			page = b.Post("undoall", "x");
			Assert.Equal("Oslo", page.Value("ehCustomers", "City"));
			Assert.False(page.DB.HasDelta(page, "ehCustomers"));
			Assert.Equal(4, b.Post("ins", "x").Count("ehCustomers"));
			Assert.Equal(3, b.Post("undo", "x").Count("ehCustomers"));
		}

		[Fact]
		public void RaisesApplyAndRefreshRequestsAndCancelsAPost() {
			Browser b = new Browser();
			List<string> raised = new List<string>();
			b.Register = p => {
				p.Source.OnApplyChangesRequest += (s, e) => raised.Add("apply");
				p.Source.OnRefreshRequest += (s, e) => raised.Add("refresh");
			};
			b.Open();
			// Handlers fire in post order, and HasApplyEvent sees the apply handler. Posting
			// cancel together with an edit keeps the edit out of the store, even with AutoUpdate
			// on.
			Assert.True(b.Post("apply", "x").DB.HasApplyEvent());
			b.Post("refresh", "x");
			Assert.Equal(new[] { "apply", "refresh" }, raised);
			b.Edit("ehCustomers", "City", "Paris", "cancel", "x");
			Assert.Equal("Ann/Oslo,Bob/Rome,Cid/Bern", Shop.Stored());
		}

		[Fact]
		public void TheDetailFollowsTheMastersCurrentRow() {
			Browser b = new Browser();
			ShopPage page = b.Open();
			Assert.Equal(2, page.Count("ehOrders"));
			Assert.Equal("Ann10", page.Value("ehOrders", "Product"));
			Assert.True(page.DB.HasDetailRecords(page, "ehCustomers"));
			Assert.False(page.DB.HasDetailRecords(page, "ehOrders"));
			page = b.Post("next", "x");
			Assert.Equal(1, page.Count("ehOrders"));
			Assert.Equal("Bob5", page.Value("ehOrders", "Product"));
			// Both parent-row calls give Bob's row, 1, while a master has no parent and gives -1.
			Assert.Equal(1, page.DB.GetParentRow(page, "ehOrders"));
			Assert.Equal(1, page.DB.GetFirstParentRow(page, "ehOrders"));
			Assert.Equal(-1, page.DB.GetParentRow(page, "ehCustomers"));
			page = b.Open();
			Assert.Equal("Bob5", page.Value("ehOrders", "Product"));
			Assert.Equal(5.0, page.DB.GetAggregateValue(page, "ehOrders", "Amount", AggType.Sum, false));
			// The posted "7" reads back as the double 7.0. Going first shows Ann's first order
			// again.
			Assert.Equal(7.0, b.Edit("ehOrders", "Amount", "7").Value("ehOrders", "Amount"));
			Assert.Equal(10.0, b.Post("first", "x").Value("ehOrders", "Amount"));
			b.Post("last", "x");
			page = b.Open();
			// Cid has no orders, so the detail has no current row (-1). Deleting Cid moves the
			// page to Ann and her 2 orders.
			Assert.False(page.DB.HasDetailRecords(page, "ehCustomers"));
			Assert.Equal(-1, page.Row("ehOrders"));
			page = b.Post("del", "x");
			Assert.Equal("Ann", page.Value("ehCustomers", "Name"));
			Assert.Equal(2, page.Count("ehOrders"));

			// Listing the detail handle before the master still shows the detail of the master's
			// current row.
			b = new Browser { DetailFirst = true };
			b.Open();
			Assert.Equal(1, b.Post("next", "x").Count("ehOrders"));
			Assert.Equal(1, b.Open().Count("ehOrders"));
		}

		[Fact]
		public void TotalsAColumnAndRecomputesOnceItIsWritten() {
			Browser b = new Browser();
			ShopPage page = b.Open();
			Func<AggType, bool, object> agg = (kind, ignoreNulls) => page.DB.GetAggregateValue(page, "ehOrders", "Amount", kind, ignoreNulls);
			// Ann's amounts 10 and 20 give sum 30, average 15, count 2, min 10 and max 20.
			// FirstAmount is 10, 5 and a database null, so the min that ignores nulls is 5.
			Assert.Equal(30.0, agg(AggType.Sum, false));
			Assert.Equal(15.0, agg(AggType.Avg, false));
			Assert.Equal(2, agg(AggType.Count, false));
			Assert.Equal(10.0, agg(AggType.Min, false));
			Assert.Equal(5.0, page.DB.GetAggregateValue(page, "ehCustomers", "FirstAmount", AggType.Min, true));
			Assert.Equal(20.0, agg(AggType.Max, false));

			// Clearing the 10 stores null. The sum becomes 20, the average 20/2=10 with nulls
			// counted or 20/1=20 without, the count 2 or 1, and the min without nulls 20.
			page = b.Edit("ehOrders", "Amount", "");
			Assert.Equal(20.0, agg(AggType.Sum, false));
			Assert.Equal(10.0, agg(AggType.Avg, false));
			Assert.Equal(20.0, agg(AggType.Avg, true));
			Assert.Equal(2, agg(AggType.Count, false));
			Assert.Equal(1, agg(AggType.Count, true));
			Assert.Equal(20.0, agg(AggType.Min, true));
			// agg reads the variable page, so it always uses the newest page. After next, the sum
			// is Bob's 5.
			page = b.Post("next", "x");
			Assert.Equal(5.0, agg(AggType.Sum, false));
		}

		[Fact]
		public void LogsAFailedWriteAndRendersErrorsAndWarnings() {
			Browser b = new Browser();
			b.Open();
			// "abc" cannot convert to an amount, so one error is logged. Rendering the error HTML
			// consumes it and leaves the list empty.
			ShopPage page = b.Edit("ehOrders", "Amount", "abc");
			Assert.Equal(1, ((IPageStateManager)page.Source).GetErrors(page).Count);
			string html = page.DB.GetErrorHtml(page, "ehOrders");
			Assert.Contains("<table", html);
			Assert.Contains(BdwResources.GetString("OneErrorText"), html);
			Assert.Empty(((IPageStateManager)page.Source).GetErrors(page));

			// Two boxes in one post bound to the same customers' column produce the
			// duplicate-column warning.
			page = b.Post("a", "Rome", "DBWid_a", "ehCustomers:City", "b", "Bern", "DBWid_b", "ehCustomers:City");
			Assert.Contains(BdwResources.GetString("DuplicateColumn"), page.DB.GetWarningHtml(page, "ehCustomers"));

			page = b.Edit("ehOrders", "Amount", "abc");
			ArrayList handed = null;
			page.Source.OnError += (s, e) => handed = new ArrayList(e.Errors);
			((IPageStateManager)page.Source).DoOnError(page);
			Assert.Single(handed);
			Assert.Empty(((IPageStateManager)page.Source).GetErrors(page));
		}

		[Fact]
		public void TheCurrentRowStaysOnTheSameObjectWhenTheListChanges() {
			Browser b = new Browser();
			b.Open();
			b.Post("next", "x");
			Browser other = new Browser();
			other.Open();
			// The other visitor deletes Ann. B's next request stays on Bob, now at row 0 of 2,
			// with Cid last.
			other.Post("del", "x");
			ShopPage page = b.Post("x", "y");
			Assert.Equal(0, page.Row("ehCustomers"));
			Assert.Equal("Bob", page.Value("ehCustomers", "Name"));
			Assert.Equal(2, page.Count("ehCustomers"));
			Assert.Equal("Cid", b.Post("last", "x").Value("ehCustomers", "Name"));
		}

		[Fact]
		public void AGetPostCollectionHandlerCanSkipThePost() {
			Browser b = new Browser();
			// The handler skips any post whose tbCity is Paris, so only Lima reaches the store.
			b.Register = p => p.Source.OnGetPostCollection += (object s, PostCollectionEventArgs e, ref bool skip) => skip = e.PostCollection["tbCity"] == "Paris";
			b.Open();
			b.Edit("ehCustomers", "City", "Paris");
			b.Edit("ehCustomers", "City", "Lima");
			Assert.Equal("Ann/Lima,Bob/Rome,Cid/Bern", Shop.Stored());
		}

		[Fact]
		public void AGridRecordsItsColumnsAndItsPostedCellsLandInThem() {
			Browser b = new Browser();
			ShopPage page = b.Open();
			DBWebGrid grid = new DBWebGrid { ID = "grid" };
			grid.Columns.Add(new BoundColumn());
			grid.Columns.Add(new BoundColumn());
			page.Controls.Add(grid);
			page.DB.AddControl(grid);
			// AddControl records the grid's column count in the session under the grid's id.
			Assert.Equal(2, page.Session["grid_GridColumnCount"]);

			// The grid posts its cells as _ctl0 and _ctl1, and they land in Ann's name and city.
			b.Post("DBWebDataGrid:ehCustomers", "grid", "grid:_ctl0", "Zed", "grid:_ctl1", "Lima");
			Assert.Equal("Zed/Lima,Bob/Rome,Cid/Bern", Shop.Stored());
		}

		[Fact]
		public void DesignTimeListsAndBindingsFollowTheComponents() {
			ShopPage page = new Browser().NewPage();
			Container designer = new Container();
			designer.Add(page.ehCustomers, "ehCustomers");
			designer.Add(page.ehOrders, "ehOrders");
			designer.Add(page.chCustomer, "chCustomer");
			IDBDataSourceDesign design = page.Source;

			WinForms.ListBox lb = new WinForms.ListBox();
			int index = -1;
			// Only the two list handles are listed, not the cursor handle, and the index points at
			// the selected ehOrders.
			Assert.True(design.InitDataMemberList(null, lb, "ehOrders", ref index));
			Assert.Equal(new object[] { "ehCustomers", "ehOrders" }, new ArrayList(lb.Items).ToArray());
			Assert.Equal(1, index);
			Assert.True(design.InitColumnList(lb, page.ehOrders, null, null, "Amount", out index, false, AggType.Sum));
			Assert.Equal(new object[] { "Product", "Amount" }, new ArrayList(lb.Items).ToArray());
			Assert.Equal("Amount", lb.SelectedItem);
			Assert.Same(page.ehOrders, design.CheckExpression(null, "ehOrders"));
			Assert.Same(page.ehCustomers, design.GetDBObject("ehCustomers"));

			DBWebControl control = new DBWebControl { TableName = "ehOrders" };
			PropertyDescriptor name = TypeDescriptor.GetProperties(typeof(Customer))["Name"];
			// A change on the data source binds the control to it and keeps the control's table
			// name.
			Assert.True(design.UpdateParentControl(control, new ComponentChangedEventArgs(page.Source, name, null, null)));
			Assert.Same(page.Source, control.DBDataSource);
			Assert.Equal("ehOrders", control.TableName);

			page.ehOrders.Site.Name = "orders";
			// After the rename, the new site name finds the handle.
			Assert.True(design.UpdateParentControl(control, new ComponentChangedEventArgs(page.ehOrders, name, "ehOrders", "orders")));
			Assert.Same(page.ehOrders, design.CheckExpression(null, "orders"));

			control.TableName = "orders";
			// Removing either handle asks for the property to be cleared, and after the bound
			// handle is removed the table name is null. Removing the data source removes the
			// binding.
			Assert.Equal(eRemoveBindingType.eClear_Property_Value, design.UpdateControlForRemoved(control, new ComponentEventArgs(page.chCustomer)));
			Assert.Equal(eRemoveBindingType.eClear_Property_Value, design.UpdateControlForRemoved(control, new ComponentEventArgs(page.ehOrders)));
			Assert.Null(control.TableName);
			Assert.Equal(eRemoveBindingType.eRemove_Binding, design.UpdateControlForRemoved(control, new ComponentEventArgs(page.Source)));

			page.Source.ErrorOption = ErrorHtmlOption.Alert;
			Assert.True(TypeDescriptor.GetProperties(page.Source)["ErrorOption"].ShouldSerializeValue(page.Source));
		}

		[Fact]
		public void ALocateControlMovesToTheFirstMatchingRowOrKeepsTheRow() {
			Browser b = new Browser();
			b.Register = p => {
				TextBox find = new TextBox { ID = "tbFind" };
				p.DB.RegisterLocateControl("Name", new ArrayList { find }, new Button { ID = "find" }, "ehCustomers");
				p.DB.RegisterLocateControl("Name", new ArrayList { find }, new Button { ID = "findCi" }, "ehCustomers", true);
				p.DB.RegisterLocateControl("Name", new ArrayList { find }, new Button { ID = "findPart" }, "ehCustomers", false, true);
				p.DB.RegisterLocateControl("Name;City", new ArrayList { find, new TextBox { ID = "tbCity" } }, new Button { ID = "find2" }, "ehCustomers");
			};
			b.Open();
			// Cid is matched exactly, and the next posted with it still leaves the page on row 2,
			// the last row.
			Assert.Equal(2, b.Post("find", "x", "tbFind", "Cid", "next", "x").Row("ehCustomers"));
			// The exact search is case-sensitive, so "ann" misses and the row stays. findCi
			// matches Ann, and findPart matches Cid from "Ci".
			Assert.Equal(2, b.Post("find", "x", "tbFind", "ann").Row("ehCustomers"));
			Assert.Equal(0, b.Post("findCi", "x", "tbFind", "ann").Row("ehCustomers"));
			Assert.Equal(2, b.Post("findPart", "x", "tbFind", "Ci").Row("ehCustomers"));
			// Both fields must match: Bob with Bern misses and keeps row 2, while Bob with Rome
			// finds row 1.
			Assert.Equal(2, b.Post("find2", "x", "tbFind", "Bob", "tbCity", "Bern").Row("ehCustomers"));
			Assert.Equal(1, b.Post("find2", "x", "tbFind", "Bob", "tbCity", "Rome").Row("ehCustomers"));
		}

		[Fact]
		public void DisposeDeactivatesTheSpaceOnlyInAutoUpdateMode() {
			ShopPage page = new Browser().Open();
			EcoSpace space = page.rhRoot.EcoSpace;
			// Dispose deactivates the space in AutoUpdate mode but leaves the session's space
			// active.
			page.Source.Dispose();
			Assert.False(space.Active);

			page = new Browser(false).Open();
			page.Source.Dispose();
			Assert.True(page.rhRoot.EcoSpace.Active);
		}
	}
}
