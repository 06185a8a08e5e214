/*
 * Builds a page that shows one Customer at a time over an in-memory ShopSpace: the name, the city,
 * the row position, an orders grid, the order total and any errors. OnInit seeds the shared store
 * if it holds no customers and chains the handles rhRoot, then ehCustomers, then chCustomer, then
 * ehOrders. It then adds the two list handles to dsShop and builds the controls, registering each
 * button for "ehCustomers". OnLoad asks dsShop for both tables and, on a postback, hands it a copy
 * of the posted form, first for navigation and then for changed values. OnPreRender reads the
 * current values back into the controls, and OnUnload disposes dsShop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Elrevia.Data.Web;
using Elrevia.Data.Web.Eco;
using Elrevia.Eco.Handles;
using Elrevia.Eco.Services;

namespace Example
{
	public class Customer
	{
		public string Name { get; set; }
		public string City { get; set; }
		/// <summary>
		/// The property is a list and not an array, so EcoSpace treats it as an association. Save
		/// stores it as the ids of the listed objects, and Load refills this same list, which the
		/// initializer guarantees is never null even though there is no setter.
		/// </summary>
		public List<Order> Orders { get; } = new List<Order>();
	}

	public class Order
	{
		public string Product { get; set; }
		public decimal Amount { get; set; }
	}

	public class ShopSpace : EcoSpace
	{
		/// <summary>
		/// FindClass matches these types by Name, which is how "Customer.allInstances" finds
		/// Customer. The store is kept per EcoSpace type, so every ShopSpace instance shares it.
		/// </summary>
		public ShopSpace() : base(typeof(Customer), typeof(Order)) {}
	}

	/// <summary>
	/// One customer at a time with its orders and their total. The page does the bound controls' part:
	/// it registers the buttons, hands the post to the data source and shows what the data source reads.
	/// </summary>
	public class CustomersPage : Page
	{
		/// <summary>
		/// The strings "ehCustomers" and "ehOrders" used below match these field names.
		/// EcoHandleCollection.SetName(Page, name) can look such fields up by reflection, including
		/// protected ones.
		/// </summary>
		protected ReferenceHandle rhRoot = new ReferenceHandle();
		protected ListHandle ehCustomers = new ListHandle();
		protected CursorHandle chCustomer = new CursorHandle();
		protected ListHandle ehOrders = new ListHandle();
		protected EcoDataSource dsShop = new EcoDataSource();

		private readonly TextBox FName = new TextBox { ID = "tbName" };
		private readonly TextBox FCity = new TextBox { ID = "tbCity" };
		private readonly Label FRow = new Label { ID = "lblRow" };
		private readonly DataGrid FOrders = new DataGrid { ID = "gridOrders" };
		private readonly Label FTotal = new Label { ID = "lblTotal" };
		private readonly Literal FErrors = new Literal();

		private IDBDataSource DB {
			get { return dsShop; }
		}

		protected override void OnInit( EventArgs e ) {
			base.OnInit(e);
			Seed();
			rhRoot.EcoSpaceType = typeof(ShopSpace);
			ehCustomers.RootHandle = rhRoot;
			ehCustomers.Expression = "Customer.allInstances";
			// The cursor's element is the ehCustomers row at its Position, which starts at -1 and
			// so gives no element. Until the position moves, ehOrders lists nothing.
			chCustomer.RootHandle = ehCustomers;
			ehOrders.RootHandle = chCustomer;
			// "self.Orders" reads Orders from the cursor's object, and the row type Order comes
			// from the list's IList<Order> interface.
			ehOrders.Expression = "self.Orders";
			dsShop.EcoHandles.Add(ehCustomers);
			dsShop.EcoHandles.Add(ehOrders);

			HtmlForm form = new HtmlForm { ID = "form1" };
			Controls.Add(new LiteralControl("<!DOCTYPE html><html><head><title>Customers</title></head><body>"));
			Controls.Add(form);
			Controls.Add(new LiteralControl("</body></html>"));

			form.Controls.Add(new LiteralControl("<h1>Customers</h1><p>"));
			AddBox(form, "Name", FName);
			AddBox(form, "City", FCity);
			form.Controls.Add(FRow);
			form.Controls.Add(new LiteralControl("</p><p>"));
			string[] buttons = { "First", "Prev", "Next", "Last", "Insert", "Delete" };
			foreach (string text in buttons) {
				Button button = new Button { ID = "btn" + text, Text = text };
				form.Controls.Add(button);
				switch (text) {
					case "First": DB.RegisterFirstControl(button, "ehCustomers"); break;
					case "Prev": DB.RegisterPreviousControl(button, "ehCustomers"); break;
					case "Next": DB.RegisterNextControl(button, "ehCustomers"); break;
					case "Last": DB.RegisterLastControl(button, "ehCustomers"); break;
					case "Insert": DB.RegisterInsertControl(button, "ehCustomers"); break;
					case "Delete": DB.RegisterDeleteControl(button, "ehCustomers"); break;
				}
			}
			form.Controls.Add(new LiteralControl("</p><h2>Orders</h2>"));
			form.Controls.Add(FOrders);
			form.Controls.Add(new LiteralControl("<p>Total: "));
			form.Controls.Add(FTotal);
			form.Controls.Add(new LiteralControl("</p>"));
			form.Controls.Add(FErrors);
		}

		/// <summary>
		/// A text box bound to a column of the customers, with the hidden field that names its column.
		/// </summary>
		private static void AddBox( Control form, string column, TextBox box ) {
			form.Controls.Add(new LiteralControl("<label>" + column + " "));
			form.Controls.Add(box);
			form.Controls.Add(new LiteralControl("</label> "));
			form.Controls.Add(new HtmlInputHidden { ID = "DBWid_" + box.ID, Value = "ehCustomers:" + column });
		}

		protected override void OnLoad( EventArgs e ) {
			base.OnLoad(e);
			DB.GetTableOrView(this, "ehCustomers");
			DB.GetTableOrView(this, "ehOrders");
			DB.GetRowCount(this, "ehCustomers");
			if (IsPostBack) {
				NameValueCollection post = new NameValueCollection(Request.Form);
				DB.SetNavigationControls(this, post);
				((IPageStateManager)dsShop).SetChangedValues(this, post, null);
			}
		}

		protected override void OnPreRender( EventArgs e ) {
			base.OnPreRender(e);
			FName.Text = Convert.ToString(DB.GetColumnValue(this, "ehCustomers", "Name"));
			FCity.Text = Convert.ToString(DB.GetColumnValue(this, "ehCustomers", "City"));
			// The parentheses make the addition happen before the concatenation. With a current
			// row of 0 and 3 rows the text is "Row 1 of 3"; without them it would read "Row 01 of
			// 3".
			FRow.Text = "Row " + (DB.GetCurrentRow(this, "ehCustomers") + 1) + " of " + DB.GetRowCount(this, "ehCustomers");
			// The handle is both an IList and an ITypedList, so the grid gets Order's properties
			// as columns even when the list is empty.
			FOrders.DataSource = ehOrders;
			FOrders.DataBind();
			FTotal.Text = Convert.ToString(DB.GetAggregateValue(this, "ehOrders", "Amount", AggType.Sum, true));
			FErrors.Text = DB.GetErrorHtml(this, "ehCustomers");
		}

		protected override void OnUnload( EventArgs e ) {
			dsShop.Dispose();
			base.OnUnload(e);
		}

		private static readonly object FSeedLock = new object();

		/// <summary>
		/// Fills the store with a few customers and orders when it is empty.
		/// </summary>
		private static void Seed() {
			// A separate ShopSpace is used here. Extent returns null while the space is inactive,
			// so Active must be set first, and it loads copies of what the shared store holds.
			lock (FSeedLock) {
				ShopSpace space = new ShopSpace();
				space.Active = true;
				if (space.Extent(typeof(Customer)).Count == 0) {
					AddCustomer(space, "Alice", "Lisbon", "Tea", 4.5m, "Cake", 3m);
					AddCustomer(space, "Bruno", "Porto", "Coffee", 2.2m);
					AddCustomer(space, "Clara", "Faro");
					IDirtyListService dirty = (IDirtyListService)space.GetEcoService(typeof(IDirtyListService));
					((IPersistenceService)space.GetEcoService(typeof(IPersistenceService))).UpdateDatabaseWithList(dirty.AllDirtyObjects());
				}
				// Deactivating drops this space's objects, its undo blocks and its dirty list.
				space.Active = false;
			}
		}

		/// <summary>
		/// The orders are pairs of product and amount. "Tea", 4.5m, "Cake", 3m gives two orders, at
		/// i = 0 and i = 2. Each amount must be boxed as a decimal, for example 3m rather than 3,
		/// for the cast to succeed.
		/// </summary>
		private static void AddCustomer( ShopSpace space, string name, string city, params object[] orders ) {
			Customer customer = (Customer)space.Create(typeof(Customer));
			customer.Name = name;
			customer.City = city;
			for (int i = 0; i < orders.Length; i += 2) {
				Order order = (Order)space.Create(typeof(Order));
				order.Product = (string)orders[i];
				order.Amount = (decimal)orders[i + 1];
				// The order is added to the list directly rather than through AddNew, so no undo
				// step is recorded for it.
				customer.Orders.Add(order);
			}
		}
	}
}
