/*
 * Maps rows of the core.MenuItem table to MenuItemC objects and back. The instance methods Create,
 * Update and Delete write the current property values. The static methods read one row by id, all
 * rows, all rows of one menu, or the direct children of one item within a menu. Every method opens
 * its own connection from the "DefaultConnection" string, runs one parameterized statement and
 * closes the connection in finally. Every catch swallows the exception, so a failure shows up only
 * as a 0 result, an empty object or an empty list.
 */
#nullable disable warnings
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using CoreComponents;

namespace CoreComponents.Data
{
    public class MenuItemC
    {
        public long ID { get; set; }
        /// <summary>
        /// Text, Link and Icon default to an empty string rather than null, so a fresh object can
        /// be written without setting them.
        /// </summary>
        public string Text { get; set; } = "";
        public string Link { get; set; } = "";
        public string Icon { get; set; } = "";
        public int Ordering { get; set; }
        public long Menu { get; set; }
        /// <summary>
        /// A null ParentItem marks a top-level item of its menu. GetChildsByMenu finds these items
        /// when it is called with Parent 0.
        /// </summary>
        public long? ParentItem { get; set; }

        /// <summary>
        /// Inserts a row from the current properties and returns the new MenuItem_id, read back
        /// through the OUTPUT clause. MenuItem_id is not in the column list, so its value comes
        /// from the database. The ID property is not updated, so the caller must store the returned
        /// value. The method returns 0 when the insert throws or returns no row.
        /// </summary>
        public long Create()
        {
            long ReturnMenuItemId = 0;
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "INSERT INTO [core].[MenuItem] ([Text],[Link],[Icon],[Ordering],[Menu],[ParentItem]) OUTPUT Inserted.MenuItem_id " +
                         "VALUES(@Text,@Link,@Icon,@Ordering,@Menu,@ParentItem)";
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            command.Parameters.AddWithValue("@Text", Text);
            command.Parameters.AddWithValue("@Link", Link);
            command.Parameters.AddWithValue("@Icon", Icon);
            command.Parameters.AddWithValue("@Ordering", Ordering);
            command.Parameters.AddWithValue("@Menu", Menu);
            // The (object) cast gives both sides of ?? a common type. A null ParentItem is then
            // sent as DBNull.Value, which is SQL NULL; passing null itself would not send SQL
            // NULL.
            command.Parameters.AddWithValue("@ParentItem", ParentItem ?? (object)DBNull.Value);
            try
            {
                //Open connection
                connection.Open();
                //Get returned Reader
                SqlDataReader sqlReader = command.ExecuteReader();
                if (sqlReader.Read()) //if a row is available  
                {
                    // GetInt64 needs the OUTPUT column to be a bigint. Any other type throws, the
                    // exception is swallowed, and the method returns 0.
                    ReturnMenuItemId = sqlReader.GetInt64(0);
                }
            }
            catch (Exception error)
            {
            }
            finally
            {
                connection.Close();
            }
            return ReturnMenuItemId;
        }

        /// <summary>
        /// Overwrites every column of the row whose MenuItem_id equals ID. The row count from
        /// ExecuteNonQuery is ignored. The method returns 1 whenever no exception occurs, even if
        /// no row matched, for example when ID is 0. It returns 0 on any error.
        /// </summary>
        public int Update()
        {
            int ReturnValue = 0;
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "UPDATE [core].[MenuItem] SET [Text]=@Text,[Link]=@Link,[Icon]=@Icon,[Ordering]=@Ordering,[Menu]=@Menu,[ParentItem]=@ParentItem WHERE [MenuItem_id]= @Id";
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            command.Parameters.AddWithValue("@Id", ID);
            command.Parameters.AddWithValue("@Text", Text);
            command.Parameters.AddWithValue("@Link", Link);
            command.Parameters.AddWithValue("@Icon", Icon);
            command.Parameters.AddWithValue("@Ordering", Ordering);
            command.Parameters.AddWithValue("@Menu", Menu);
            command.Parameters.AddWithValue("@ParentItem", ParentItem ?? (object)DBNull.Value);
            try
            {
                //Open connection
                connection.Open();
                //send to database
                command.ExecuteNonQuery();
                ReturnValue = 1;
            }
            catch (Exception error)
            {
            }
            finally
            {
                connection.Close();
            }
            return ReturnValue;
        }

        /// <summary>
        /// Removes the row whose MenuItem_id equals ID. It returns 1 when no exception occurs,
        /// whether or not a row existed, and 0 on any error.
        /// </summary>
        public int Delete()
        {
            int ReturnValue = 0;
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "DELETE FROM [core].[MenuItem] WHERE [MenuItem_id]=@Id";
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            command.Parameters.AddWithValue("@Id", ID);
            try
            {
                //Open connection
                connection.Open();
                //send to database
                command.ExecuteNonQuery();
                ReturnValue = 1;
            }
            catch (Exception error)
            {
            }
            finally
            {
                connection.Close();
            }
            return ReturnValue;
        }

        /// <summary>
        /// Loads one item by id. When no row matches, or when anything throws, the result is a new
        /// default object with ID 0. Callers therefore detect "not found" by checking ID == 0.
        /// </summary>
        public static MenuItemC Read(long Id)
        {
            MenuItemC ReturnModel = new MenuItemC();
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "SELECT [MenuItem_id],[Text],[Link],[Icon],[Ordering],[Menu],[ParentItem] FROM [core].[MenuItem] WHERE [MenuItem_id]= @Id";
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            command.Parameters.AddWithValue("@Id", Id);
            //Open connection
            try
            {
                connection.Open();
                //Get returned Reader
                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    reader.Read();
                    // The direct casts need exact types: bigint for MenuItem_id and Menu, int for
                    // Ordering, and non-NULL strings for Text, Link and Icon. A NULL text column
                    // makes the string cast of DBNull throw, and the catch then returns an empty
                    // object.
                    ReturnModel.ID = (long)reader["MenuItem_id"];
                    ReturnModel.Text = (string)reader["Text"];
                    ReturnModel.Link = (string)reader["Link"];
                    ReturnModel.Icon = (string)reader["Icon"];
                    ReturnModel.Ordering = (int)reader["Ordering"];
                    ReturnModel.Menu = (long)reader["Menu"];
                    // The as long? conversion turns DBNull into null instead of throwing, so a
                    // top-level item reads back with ParentItem null.
                    ReturnModel.ParentItem = reader["ParentItem"] as long?;
                }
            }
            catch (Exception error)
            {
                // Replaces any partly filled object, so a conversion error never returns
                // half-loaded fields.
                ReturnModel = new MenuItemC();
            }
            finally
            {
                connection.Close();
            }
            return ReturnModel;
        }

        /// <summary>
        /// Returns every menu item of every menu as one flat list. The SQL has no ORDER BY, so
        /// callers that need the Ordering sequence must sort the list themselves.
        /// </summary>
        public static List<MenuItemC> GetAll()
        {
            List<MenuItemC> ReturnModel = new List<MenuItemC>();
            MenuItemC Model = new MenuItemC();
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "SELECT [MenuItem_id],[Text],[Link],[Icon],[Ordering],[Menu],[ParentItem] FROM [core].[MenuItem]";
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            try
            {
                //Open connection
                connection.Open();
                //Get returned Reader
                SqlDataReader reader = command.ExecuteReader();
                // If a row fails to convert, the catch drops the rows already added, so an error
                // never comes back as a short list.
                while (reader.Read())
                {
                    // A new instance is needed for each row because the list stores references.
                    // Reusing one object would make every entry show the last row.
                    Model = new MenuItemC();
                    Model.ID = (long)reader["MenuItem_id"];
                    Model.Text = (string)reader["Text"];
                    Model.Link = (string)reader["Link"];
                    Model.Icon = (string)reader["Icon"];
                    Model.Ordering = (int)reader["Ordering"];
                    Model.Menu = (long)reader["Menu"];
                    Model.ParentItem = reader["ParentItem"] as long?;
                    ReturnModel.Add(Model);
                }
            }
            catch (Exception error)
            {
                ReturnModel = new List<MenuItemC>();
            }
            finally
            {
                connection.Close();
            }
            return ReturnModel;
        }

        /// <summary>
        /// Returns one level of the menu tree: only the direct children of one item, not their
        /// descendants. Parent 0 stands for the top level. For example, GetChildsByMenu(3, 0)
        /// returns the items of menu 3 whose ParentItem is NULL. GetChildsByMenu(3, 12) returns the
        /// items of menu 3 whose ParentItem is 12. The result is unordered.
        /// </summary>
        public static List<MenuItemC> GetChildsByMenu(long menu, long Parent)
        {
            List<MenuItemC> ReturnModel = new List<MenuItemC>();
            MenuItemC Model = new MenuItemC();
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "";
            // ParentItem = NULL never matches in SQL, so the top level needs its own IS NULL query
            // instead of passing a null @Parent.
            if (Parent == 0) { 
                sql = "SELECT [MenuItem_id],[Text],[Link],[Icon],[Ordering],[Menu],[ParentItem] FROM [core].[MenuItem] WHERE [Menu]=@menu AND [ParentItem] is null";
            }
            else
            {
                sql = "SELECT [MenuItem_id],[Text],[Link],[Icon],[Ordering],[Menu],[ParentItem] FROM [core].[MenuItem] WHERE [Menu]=@menu AND [ParentItem]=@Parent";
            }
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            command.Parameters.AddWithValue("@menu", menu);
            // @Parent is added only when the chosen SQL references it.
            if (Parent != 0)
            {
                command.Parameters.AddWithValue("@Parent", Parent);
            }
            try
            {
                //Open connection
                connection.Open();
                //Get returned Reader
                SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    Model = new MenuItemC();
                    Model.ID = (long)reader["MenuItem_id"];
                    Model.Text = (string)reader["Text"];
                    Model.Link = (string)reader["Link"];
                    Model.Icon = (string)reader["Icon"];
                    Model.Ordering = (int)reader["Ordering"];
                    Model.Menu = (long)reader["Menu"];
                    Model.ParentItem = reader["ParentItem"] as long?;
                    ReturnModel.Add(Model);
                }
            }
            catch (Exception error)
            {
                // As in GetAll, a single bad row discards the rows already read, so the caller
                // gets an empty list.
                ReturnModel = new List<MenuItemC>();
            }
            finally
            {
                connection.Close();
            }
            return ReturnModel;
        }

        /// <summary>
        /// Returns all items of one menu at every level as a flat list. Callers can rebuild the
        /// tree from ParentItem, or call GetChildsByMenu one level at a time.
        /// </summary>
        public static List<MenuItemC> GetAllByMenu(long menu)
        {
            List<MenuItemC> ReturnModel = new List<MenuItemC>();
            MenuItemC Model = new MenuItemC();
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "SELECT [MenuItem_id],[Text],[Link],[Icon],[Ordering],[Menu],[ParentItem] FROM [core].[MenuItem] WHERE [Menu]=@menu";
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            command.Parameters.AddWithValue("@menu", menu);
            try
            {
                //Open connection
                connection.Open();
                //Get returned Reader
                SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    Model = new MenuItemC();
                    Model.ID = (long)reader["MenuItem_id"];
                    Model.Text = (string)reader["Text"];
                    Model.Link = (string)reader["Link"];
                    Model.Icon = (string)reader["Icon"];
                    Model.Ordering = (int)reader["Ordering"];
                    Model.Menu = (long)reader["Menu"];
                    Model.ParentItem = reader["ParentItem"] as long?;
                    ReturnModel.Add(Model);
                }
            }
            catch (Exception error)
            {
                ReturnModel = new List<MenuItemC>();
            }
            finally
            {
                connection.Close();
            }
            return ReturnModel;
        }

    }
}
