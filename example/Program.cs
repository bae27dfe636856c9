/*
 * Builds a small menu tree, stores an image and adds a page access rule through the
 * CoreComponents.Data classes, printing what each reads back. The ids that Create returns tie the
 * steps together: the menu's id goes into each item, and Admin's id becomes the parent of Users.
 * PrintItems then walks the tree recursively from the top-level items.
 */
using CoreComponents.Data;
using System;
using System.Security.Principal;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            long Menu = new MenuC { Name = "Main", Description = "The site's main menu" }.Create();
            long Home = new MenuItemC { Text = "Home", Link = "/", Ordering = 1, Menu = Menu }.Create();
            long Admin = new MenuItemC { Text = "Admin", Link = "/admin", Ordering = 2, Menu = Menu }.Create();
            // ParentItem holds Admin's id, so Users is printed one level below Admin rather than
            // beside Home.
            new MenuItemC { Text = "Users", Link = "/admin/users", Ordering = 1, Menu = Menu, ParentItem = Admin }.Create();
            Console.WriteLine("Menu " + MenuC.Read(Menu).Name + ":");
            PrintItems(Menu, 0, "  ");

            ImageC Image = new ImageC { Name = "logo", HumanName = "Logo", Type = "image/png", Data = new byte[20000] };
            long ImageId = Image.Create();
            Console.WriteLine("Image " + ImageId + " read back with " + ImageC.GetByName("logo").Data.Length + " bytes");

            new PageACLC { Url = "/admin", UsrAllow = "admins", UsrDeny = "" }.Create();
            IPrincipal Alice = new GenericPrincipal(new GenericIdentity("alice"), new[] { "admins" });
            IPrincipal Bob = new GenericPrincipal(new GenericIdentity("bob"), new[] { "users" });
            Console.WriteLine("alice may open /admin/users: " + PageACLC.hasAccess("/admin/users", Alice));
            Console.WriteLine("bob may open /admin/users: " + PageACLC.hasAccess("/admin/users", Bob));
        }

        /// <summary>
        /// Depth-first: each item is printed, then its children one step deeper, with two more
        /// spaces of indent per level; Main starts the walk with parent 0.
        /// </summary>
        static void PrintItems(long Menu, long Parent, string Indent)
        {
            foreach (MenuItemC Item in MenuItemC.GetChildsByMenu(Menu, Parent))
            {
                Console.WriteLine(Indent + Item.Text + " (" + Item.Link + ")");
                PrintItems(Menu, Item.ID, Indent + "  ");
            }
        }
    }
}
