/*
 * Runs the CoreComponents.Data classes against the database that StandInFixture reaches through
 * DefaultConnection. It covers create, read, update and delete for menus, menu items, images and
 * page rules, then the page access check, then the failure values given when no server answers.
 * All tests share one fixture and so one database. Fresh names and URLs keep rows from earlier
 * tests from matching lookups, and rows holding NULLs are removed in finally blocks.
 */
using CoreComponents.Data;
using Microsoft.Data.SqlClient;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using Xunit;

namespace CoreComponents.Tests
{
    /// <summary>
    /// The shared collection gives every test the same fixture and keeps them from running in
    /// parallel, which matters because one test changes DefaultConnection for the whole process.
    /// </summary>
    [Collection("StandIn")]
    public class JobTests
    {
        readonly StandInFixture StandIn;

        public JobTests(StandInFixture StandIn)
        {
            this.StandIn = StandIn;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so "menu" becomes a 36-character
        /// name that no other test or earlier run reuses.
        /// </summary>
        static string Fresh(string Prefix)
        {
            return Prefix + Guid.NewGuid().ToString("N");
        }

        static IPrincipal User(string Name, params string[] Roles)
        {
            return new GenericPrincipal(new GenericIdentity(Name), Roles);
        }

        [Fact]
        public void KeepsMenus()
        {
            string Name = Fresh("menu");
            MenuC Menu = new MenuC { Name = Name, Description = "main" };
            // Create returns the new id and does not set it on the object, so the test stores it
            // for the Update and Delete calls below.
            Menu.ID = Menu.Create();
            Assert.NotEqual(0, Menu.ID);

            Assert.Equal("main", MenuC.Read(Menu.ID).Description);
            Assert.Equal(Menu.ID, MenuC.ReadByName(Name).ID);
            Assert.Contains(MenuC.GetAll(), m => m.ID == Menu.ID && m.Name == Name);

            Menu.Description = "changed";
            Assert.Equal(1, Menu.Update());
            Assert.Equal("changed", MenuC.Read(Menu.ID).Description);

            Assert.Equal(1, Menu.Delete());
            // A deleted or unknown id reads back as an object with ID 0, not as null.
            Assert.Equal(0, MenuC.Read(Menu.ID).ID);
        }

        [Fact]
        public void KeepsMenuItems()
        {
            // Menu 7 names no menu created here; the test checks only that the value is stored and
            // read back.
            MenuItemC Top = new MenuItemC { Text = "Home", Link = "/", Icon = "house", Ordering = 2, Menu = 7 };
            Top.ID = Top.Create();
            MenuItemC Child = new MenuItemC { Text = "Sub", Menu = 7, ParentItem = Top.ID };
            Child.ID = Child.Create();

            MenuItemC ReadTop = MenuItemC.Read(Top.ID);
            Assert.Equal(("Home", "/", "house", 2, 7L), (ReadTop.Text, ReadTop.Link, ReadTop.Icon, ReadTop.Ordering, ReadTop.Menu));
            Assert.Null(ReadTop.ParentItem);
            Assert.Equal(Top.ID, MenuItemC.Read(Child.ID).ParentItem);
            Assert.Contains(MenuItemC.GetAll(), m => m.ID == Child.ID);

            Child.ParentItem = null;
            Child.Text = "Moved";
            Assert.Equal(1, Child.Update());
            Assert.Null(MenuItemC.Read(Child.ID).ParentItem);
            Assert.Equal("Moved", MenuItemC.Read(Child.ID).Text);

            Assert.Equal(1, Child.Delete());
            Assert.Equal(0, MenuItemC.Read(Child.ID).ID);
        }

        [Fact]
        public void WalksAMenusTree()
        {
            long Menu = new MenuC { Name = Fresh("tree") }.Create();
            long Other = new MenuC { Name = Fresh("other") }.Create();
            long First = new MenuItemC { Text = "First", Menu = Menu }.Create();
            long Second = new MenuItemC { Text = "Second", Menu = Menu }.Create();
            long Child = new MenuItemC { Text = "Child", Menu = Menu, ParentItem = First }.Create();
            new MenuItemC { Text = "Elsewhere", Menu = Other }.Create();

            // Rows come back in no promised order, hence the sort; parent 0 selects the top-level
            // items, and the item in the other menu is left out.
            Assert.Equal(new[] { First, Second }, MenuItemC.GetChildsByMenu(Menu, 0).Select(m => m.ID).OrderBy(i => i));
            Assert.Equal(new[] { Child }, MenuItemC.GetChildsByMenu(Menu, First).Select(m => m.ID));
            Assert.Empty(MenuItemC.GetChildsByMenu(Menu, Second));
            Assert.Equal(new[] { First, Second, Child }, MenuItemC.GetAllByMenu(Menu).Select(m => m.ID).OrderBy(i => i));
        }

        [Fact]
        public void KeepsImages()
        {
            // 100000 seeded random bytes are large enough to cross many network packets and always
            // give the same data on every run.
            byte[] Data = new byte[100000];
            new Random(4).NextBytes(Data);
            string Name = Fresh("image");
            ImageC Image = new ImageC { Name = Name, HumanName = "Logo", Description = "big", Data = Data, Type = "image/png" };
            Image.ID = Image.Create();
            Assert.NotEqual(0, Image.ID);

            Assert.Equal(Data, ImageC.Read(Image.ID).Data);
            Assert.Equal(Image.ID, ImageC.GetByName(Name).ID);
            Assert.Contains(ImageC.GetAll(), i => i.ID == Image.ID);

            Image.Data = new byte[] { 1, 2, 3 };
            Assert.Equal(1, Image.Update());
            Assert.Equal(new byte[] { 1, 2, 3 }, ImageC.Read(Image.ID).Data);

            Assert.Equal(1, Image.Delete());
            Assert.Equal(0, ImageC.Read(Image.ID).ID);
        }

        // The library cannot store NULL itself (SqlClient sends a C# null as "not supplied"), and
        // callers delete the row again, since Read and GetAll fail on a NULL.
        PageACLC InsertNullRule(string Url)
        {
            using (SqlConnection Connection = new SqlConnection(StandIn.ConnectionString))
            {
                Connection.Open();
                // OUTPUT Inserted.PageACL_id makes the insert return the new id, which
                // ExecuteScalar picks up.
                SqlCommand Command = new SqlCommand("INSERT INTO [core].[PageACL] ([Url],[UsrAllow],[UsrDeny]) OUTPUT Inserted.PageACL_id VALUES(@Url,@Null,@Null)", Connection);
                Command.Parameters.AddWithValue("@Url", Url);
                Command.Parameters.AddWithValue("@Null", DBNull.Value);
                // Only ID is set, which is all that the Delete calls in the finally blocks use.
                return new PageACLC { ID = (long)Command.ExecuteScalar() };
            }
        }

        [Fact]
        public void KeepsPageAccessRules()
        {
            PageACLC Rule = new PageACLC { Url = Fresh("/crud"), UsrAllow = "bob", UsrDeny = "eve" };
            Rule.ID = Rule.Create();
            Assert.NotEqual(0, Rule.ID);

            PageACLC Read = PageACLC.Read(Rule.ID);
            Assert.Equal((Rule.Url, "bob", "eve"), (Read.Url, Read.UsrAllow, Read.UsrDeny));
            Assert.Contains(PageACLC.GetAll(), r => r.ID == Rule.ID);
            // A failed read gives the empty failure list, never the rows read before the failure.
            PageACLC NullRule = InsertNullRule(Fresh("/nulls"));
            try
            {
                Assert.Empty(PageACLC.GetAll());
            }
            finally
            {
                // The NULL row is deleted even if the assertion fails, so that later GetAll and
                // hasAccess calls in other tests do not meet it.
                NullRule.Delete();
            }

            Rule.UsrAllow = "admins";
            Assert.Equal(1, Rule.Update());
            Assert.Equal("admins", PageACLC.Read(Rule.ID).UsrAllow);

            Assert.Equal(1, Rule.Delete());
            Assert.Equal(0, PageACLC.Read(Rule.ID).ID);
        }

        [Fact]
        public void ChecksPageAccess()
        {
            string Admin = Fresh("/admin");
            // Two allow rules share one URL: one for the user bob and one for the role admins.
            new PageACLC { Url = Admin, UsrAllow = "bob" }.Create();
            new PageACLC { Url = Admin, UsrAllow = "admins" }.Create();
            string Private = Fresh("/private");
            new PageACLC { Url = Private, UsrAllow = "bob" }.Create();
            new PageACLC { Url = Private, UsrDeny = "bob" }.Create();
            string Nulls = Fresh("/nulls");
            PageACLC NullRule = InsertNullRule(Nulls);

            try
            {
                Assert.True(PageACLC.hasAccess(Fresh("/open"), User("dave")));
                // The rule's URL appears here in the middle of a longer path with a query string,
                // and access is still expected.
                Assert.True(PageACLC.hasAccess("/app" + Admin + "/users?x=1", User("bob")));
                Assert.True(PageACLC.hasAccess(Admin, User("carol", "admins")));
                Assert.False(PageACLC.hasAccess(Admin, User("dave", "staff")));
                Assert.False(PageACLC.hasAccess(Private, User("bob")));
                // A rule whose allow and deny are both NULL is expected to let anyone in.
                Assert.True(PageACLC.hasAccess(Nulls, User("dave")));
            }
            finally
            {
                NullRule.Delete();
            }
        }

        [Fact]
        public void GivesFailureValuesWhenTheServerCannotBeReached()
        {
            // Binding to port 0 takes a free port; stopping at once leaves nothing listening
            // there, so connections are refused quickly.
            TcpListener Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            int ClosedPort = ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();
            // Connect Timeout=1 and no retries keep each failing call to about a second.
            Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection",
                "Server=127.0.0.1," + ClosedPort + ";User Id=sa;Password=any;Encrypt=False;Connect Timeout=1;Connect Retry Count=0");
            try
            {
                // When the server cannot be reached, the expected results are 0 for Create, an
                // object with ID 0 for Read, an empty list for GetAll and false for hasAccess.
                Assert.Equal(0, new MenuC { Name = "unreachable" }.Create());
                Assert.Equal(0, MenuC.Read(1).ID);
                Assert.Empty(MenuC.GetAll());
                Assert.False(PageACLC.hasAccess("/anything", User("bob")));
            }
            finally
            {
                // DB.GetConnectionString rebuilds its configuration on every call, so restoring
                // the variable lets later tests reach the shared server again.
                Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", StandIn.ConnectionString);
            }
        }
    }
}
