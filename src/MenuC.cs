/*
 * Stores and loads menu records in the core.Menu table, with one MenuC per row holding a key, a
 * name and a description. Every method opens its own connection from "DefaultConnection" and
 * closes it in a finally block. Create returns the new key without writing it to ID, while Update
 * and Delete act on ID, so ID is set from that result or from a lookup first. Errors stay inside
 * each method and show up only as 0, an empty object or an empty list.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace CoreComponents.Data
{
	public class MenuC
	{
		/// <summary>
		/// Matched against Menu_id by Update and Delete. It is 0 on a new instance until assigned
		/// from Create's result or by a lookup.
		/// </summary>
		public long ID { get; set; }
		public string Name { get; set; } = "";
		public string Description { get; set; } = "";
		
		#region CRUD
		/// <summary>
		/// Inserts Name and Description and reads back the generated Menu_id through the OUTPUT
		/// clause, as a 64-bit value. The result is 0 when the insert throws or returns no row.
		/// </summary>
		public long Create()
		{
			long Id = 0;
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
				string sql = @"INSERT INTO [core].[Menu] ([Name],[Description]) OUTPUT Inserted.Menu_id VALUES(@Name,@Description)";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
				command.Parameters.AddWithValue("@Name", Name);
				command.Parameters.AddWithValue("@Description", Description);
				
				connection.Open();
				SqlDataReader rdr = command.ExecuteReader();
                if (rdr.Read())
                {
                    Id = rdr.GetInt64(0);
                }
			}
            catch (Exception)
            {
            }
            finally
            {
                connection.Close();
            }

			return Id;
		}
		
		/// <summary>
		/// Rewrites Name and Description of the row keyed by ID. It returns 1 whenever no exception
		/// occurs, including when no row has that ID, and 0 on failure.
		/// </summary>
		public int Update()
		{
            int i = 0;
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);

			try
			{
				string sql = @"UPDATE [core].[Menu] SET [Name]=@Name,[Description]=@Description WHERE [Menu_id]= @Id";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
				command.Parameters.AddWithValue("@Id", ID);
				command.Parameters.AddWithValue("@Name", Name);
				command.Parameters.AddWithValue("@Description", Description);
				
				connection.Open();
				command.ExecuteNonQuery();
                i = 1;
			}
            catch (Exception)
            {
            }
            finally
            {
				connection.Close();
            }
          
            return i;
        }
          
        /// <summary>
        /// Deletes by ID. 1 means the command ran without throwing, whether or not a row was
        /// removed, and 0 means an exception was caught.
        /// </summary>
        public int Delete()
        {
            int i = 0;
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);

			try
			{
				string sql = @"DELETE FROM [core].[Menu] WHERE [Menu_id]=@Id";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
				command.Parameters.AddWithValue("@Id", ID);
				
				connection.Open();
				command.ExecuteNonQuery();
                i = 1;
			}
            catch (Exception)
            {
            }
            finally
            {
				connection.Close();
            }
          
            return i;
        }

		/// <summary>
		/// Returns a default MenuC, with ID 0 and empty strings, when no row matches or anything
		/// throws, so ID 0 marks an empty result.
		/// </summary>
		public static MenuC Read(long Id)
        {
            MenuC classC = new MenuC();
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);
			try
			{
				string sql = @"SELECT [Menu_id],[Name],[Description] FROM [core].[Menu] WHERE [Menu_id]= @Id";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
				command.Parameters.AddWithValue("@Id", Id);
					
				connection.Open();
				SqlDataReader rdr = command.ExecuteReader();
				if (rdr.HasRows)
				{
					rdr.Read();
                    // A NULL or differently typed column makes a cast throw. The catch then
                    // discards the partly filled object and returns a fresh one.
                    classC.ID = (long)rdr["Menu_id"];
                    classC.Name = (string)rdr["Name"];
                    classC.Description = (string)rdr["Description"];
                }
                
            }
            catch (Exception e)
            {
                classC = new MenuC();
            }
            finally
			{
				connection.Close();
			}
			
            return classC;
        }

		/// <summary>
		/// If names repeat, only the first row the reader yields is loaded, in no order fixed by
		/// the query. Misses and errors give the same default object as Read.
		/// </summary>
		public static MenuC ReadByName(string Name)
        {
            MenuC classC = new MenuC();
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);
			try
			{
				string sql = @"SELECT [Menu_id],[Name],[Description] FROM [core].[Menu] WHERE [Name]= @Name";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
				command.Parameters.AddWithValue("@Name", Name);
					
				connection.Open();
				SqlDataReader rdr = command.ExecuteReader();
				if (rdr.HasRows)
				{
					rdr.Read();
                    classC.ID = (long)rdr["Menu_id"];
                    classC.Name = (string)rdr["Name"];
                    classC.Description = (string)rdr["Description"];
                }
                
            }
            catch (Exception e)
            {
                classC = new MenuC();
            }
            finally
			{
				connection.Close();
			}
			
            return classC;
        }

		/// <summary>
		/// Rows read before an error are dropped, so a failure gives an empty list rather than a
		/// partial one.
		/// </summary>
		public static List<MenuC> GetAll()
        {
			List<MenuC> classlist = new List<MenuC>();
			MenuC classC = new MenuC();
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);
            try
            {
				string sql = @"SELECT [Menu_id],[Name],[Description] FROM [core].[Menu]";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
					
				connection.Open();
				SqlDataReader rdr = command.ExecuteReader();
                while (rdr.Read())
                {
                    // Each row gets its own instance; one shared object would leave every list
                    // entry pointing at the last row read.
                    classC = new MenuC();
                    classC.ID = (long)rdr["Menu_id"];
                    classC.Name = (string)rdr["Name"];
                    classC.Description = (string)rdr["Description"];
                    classlist.Add(classC);
				}
			}
            catch (Exception e)
            {
                classlist = new List<MenuC>();
            }
            finally
			{
				connection.Close();
			}
			
            return classlist;
        }
        #endregion

    }
}
