using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using Elrevia.Data.Web;
using Elrevia.Data.Web.Eco;
using Elrevia.Eco.Handles;
using Elrevia.Eco.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Elrevia.Data.Web.Eco.Tests
{
	public class Customer
	{
		public string Name { get; set; }
		public byte[] Photo { get; set; }
		public string City { get; set; }
		public List<Order> Orders { get; } = new List<Order>();

		/// <summary>
		/// The first order's amount, or a database null for a customer without orders.
		/// </summary>
		public object FirstAmount {
			get { return Orders.Count > 0 ? (object)Orders[0].Amount : DBNull.Value; }
		}
	}

	public class Order
	{
		public string Product { get; set; }
		public double? Amount { get; set; }
	}

	public class ShopSpace : EcoSpace
	{
		public ShopSpace() : base(typeof(Customer), typeof(Order)) {}
	}

	/// <summary>
	/// A page as the library's users write it: its fields hold the handles and the data source.
	/// </summary>
	public class ShopPage : Page
	{
		public ReferenceHandle rhRoot = new ReferenceHandle();
		public ListHandle ehCustomers = new ListHandle();
		public CursorHandle chCustomer = new CursorHandle();
		public ListHandle ehOrders = new ListHandle();
		public EcoDataSource Source = new EcoDataSource();

		public ShopPage( Browser browser ) {
			rhRoot.EcoSpaceType = typeof(ShopSpace);
			ehCustomers.RootHandle = rhRoot;
			ehCustomers.Expression = "Customer.allInstances";
			chCustomer.RootHandle = ehCustomers;
			ehOrders.RootHandle = chCustomer;
			ehOrders.Expression = "self.Orders";
			Source.AutoUpdate = browser.AutoUpdate;
			if (!browser.AutoUpdate) {
				// The page keeps its space in the session and hands it to the root handle.
				if (Session["space"] == null)
					Session["space"] = new ShopSpace();
				rhRoot.EcoSpace = (EcoSpace)Session["space"];
			}
			if (browser.DetailFirst)
				Source.EcoHandles.Add(ehOrders);
			Source.EcoHandles.Add(ehCustomers);
			if (!browser.DetailFirst)
				Source.EcoHandles.Add(ehOrders);
		}

		public IDBDataSource DB {
			get { return Source; }
		}

		public object Value( string table, string column ) {
			return DB.GetColumnValue(this, table, column);
		}

		public int Row( string table ) {
			return DB.GetCurrentRow(this, table);
		}

		public int Count( string table ) {
			return DB.GetRowCount(this, table);
		}
	}

	/// <summary>
	/// One visitor: a session shared by the requests it makes, each request a new page.
	/// </summary>
	public class Browser
	{
		public readonly bool AutoUpdate;
		/// <summary>
		/// The pages list the orders' handle before the customers'.
		/// </summary>
		public bool DetailFirst;
		private readonly HttpSessionStateContainer FSession;

		static Browser() {
			AppDomain d = AppDomain.CurrentDomain;
			d.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
			d.SetData(".appVPath", "/");
			d.SetData(".hostingVirtualPath", "/");
			d.SetData(".hostingInstallDir", RuntimeEnvironment.GetRuntimeDirectory());
			d.SetData(".appId", "tests");
			d.SetData(".domainId", "tests");
		}

		public Browser( bool autoUpdate = true ) {
			AutoUpdate = autoUpdate;
			FSession = new HttpSessionStateContainer(Guid.NewGuid().ToString(), new SessionStateItemCollection(),
				new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
		}

		public ShopPage NewPage() {
			HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
			SessionStateUtility.AddHttpSessionStateToContext(context, FSession);
			HttpContext.Current = context;
			return new ShopPage(this);
		}

		/// <summary>
		/// A new request whose bound controls open their tables, as they do before anything else, and
		/// read their row counts.
		/// </summary>
		public ShopPage Open() {
			ShopPage page = NewPage();
			page.DB.GetTableOrView(page, "ehCustomers");
			page.DB.GetTableOrView(page, "ehOrders");
			page.Count("ehCustomers");
			return page;
		}

		/// <summary>
		/// Runs on each new page after the standard buttons are registered, as page code would.
		/// </summary>
		public Action<ShopPage> Register;

		/// <summary>
		/// A new request that posts the given name and value pairs, as the bound controls hand them on.
		/// The customers' buttons have the ids first, prev, next, last, ins, del, undo, undoall, apply,
		/// refresh and cancel.
		/// </summary>
		public ShopPage Post( params string[] fields ) {
			ShopPage page = Open();
			IDBDataSource db = page.DB;
			db.RegisterFirstControl(new Button { ID = "first" }, "ehCustomers");
			db.RegisterPreviousControl(new Button { ID = "prev" }, "ehCustomers");
			db.RegisterNextControl(new Button { ID = "next" }, "ehCustomers");
			db.RegisterLastControl(new Button { ID = "last" }, "ehCustomers");
			db.RegisterInsertControl(new Button { ID = "ins" }, "ehCustomers");
			db.RegisterDeleteControl(new Button { ID = "del" }, "ehCustomers");
			db.RegisterUndoControl(new Button { ID = "undo" }, "ehCustomers");
			db.RegisterUndoAllControl(new Button { ID = "undoall" }, "ehCustomers");
			db.RegisterApplyControl(new Button { ID = "apply" }, "ehCustomers");
			db.RegisterRefreshControl(new Button { ID = "refresh" }, "ehCustomers");
			db.RegisterCancelControl(new Button { ID = "cancel" }, "ehCustomers");
			if (Register != null)
				Register(page);
			NameValueCollection post = new NameValueCollection();
			for (int i = 0; i < fields.Length; i += 2)
				post.Add(fields[i], fields[i + 1]);
			db.SetNavigationControls(page, post);
			((IPageStateManager)page.Source).SetChangedValues(page, post, null);
			return page;
		}

		/// <summary>
		/// Posts a new value of a column of the row the page shows, from a text box bound to it.
		/// </summary>
		public ShopPage Edit( string table, string column, string value, params string[] more ) {
			List<string> fields = new List<string> { "tb" + column, value, "DBWid_tb" + column, table + ":" + column };
			fields.AddRange(more);
			return Post(fields.ToArray());
		}
	}

	public static class Shop
	{
		/// <summary>
		/// Empties the store and fills it with three customers; only the first two have orders.
		/// </summary>
		public static void Seed() {
			ShopSpace space = new ShopSpace();
			space.Active = true;
			foreach (Type type in new Type[] { typeof(Customer), typeof(Order) }) {
				ListHandle all = new ListHandle();
				all.RootHandle = new ReferenceHandle { EcoSpace = space };
				all.Expression = type.Name + ".allInstances";
				while (all.Count > 0)
					all.RemoveAt(0);
			}
			AddCustomer(space, "Ann", "Oslo", 10, 20);
			AddCustomer(space, "Bob", "Rome", 5);
			AddCustomer(space, "Cid", "Bern");
			Save(space);
			space.Active = false;
		}

		private static void AddCustomer( ShopSpace space, string name, string city, params double[] amounts ) {
			Customer c = (Customer)space.Create(typeof(Customer));
			c.Name = name;
			c.City = city;
			foreach (double amount in amounts) {
				Order o = (Order)space.Create(typeof(Order));
				o.Product = name + amount;
				o.Amount = amount;
				c.Orders.Add(o);
			}
		}

		public static void Save( EcoSpace space ) {
			IDirtyListService dirty = (IDirtyListService)space.GetEcoService(typeof(IDirtyListService));
			((IPersistenceService)space.GetEcoService(typeof(IPersistenceService))).UpdateDatabaseWithList(dirty.AllDirtyObjects());
		}

		/// <summary>
		/// The names of the customers that a new space of the type loads from the store.
		/// </summary>
		public static string Stored() {
			ShopSpace space = new ShopSpace();
			space.Active = true;
			List<string> names = new List<string>();
			foreach (Customer c in space.Extent(typeof(Customer)))
				names.Add(c.Name + "/" + c.City);
			return string.Join(",", names);
		}
	}
}
