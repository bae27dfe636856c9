/*
 * Stores and loads image records in the core.Image table, with one ImageC instance standing for
 * one row. Each instance method and each static lookup opens its own connection from the
 * "DefaultConnection" string and closes it in a finally block, so no connection is shared between
 * calls. Create hands back the new key without storing it, and Update and Delete act on whatever
 * ID holds. The caller therefore sets ID from Create's result or from a lookup before updating or
 * deleting. Errors never reach the caller; each method returns 0, an empty object or an empty list
 * instead.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace CoreComponents.Data
{
	public class ImageC
	{
		/// <summary>
		/// Key matched against Image_id by Update and Delete. It stays 0 until it is assigned,
		/// either from Create's return value or by Read, GetByName or GetAll.
		/// </summary>
		public long ID { get; set; }
		public string Name { get; set; } = "";
		public string HumanName { get; set; } = "";
		public string Description { get; set; } = "";
		public string Type { get; set; } = "";
        /// <summary>
        /// Has no initializer, unlike the string properties, so it is null on a new instance and on
        /// any object a lookup returns empty.
        /// </summary>
        public byte[] Data { get; set; }
		
		#region CRUD
		/// <summary>
		/// Inserts all five fields and reads back the generated Image_id through the OUTPUT clause
		/// in the same round trip. The result is 0 if the insert throws or returns no row. ID on
		/// this object is left unchanged.
		/// </summary>
		public long Create()
		{
			long Id = 0;
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);
            
            try
            {
				string sql = @"INSERT INTO [core].[Image] ([Name],[HumanName],[Description],[Data],[Type]) OUTPUT Inserted.Image_id VALUES(@Name,@HumanName,@Description,@Data,@Type)";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
				command.Parameters.AddWithValue("@Name", Name);
				command.Parameters.AddWithValue("@HumanName", HumanName);
				command.Parameters.AddWithValue("@Description", Description);
				command.Parameters.AddWithValue("@Data", Data);
                command.Parameters.AddWithValue("@Type", Type);
				
				connection.Open();
				SqlDataReader rdr = command.ExecuteReader();
                if (rdr.Read())
                {
                    // GetInt64 expects the key column to come back as a 64-bit integer. Any other
                    // type throws, and the catch turns that into a result of 0.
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
		/// Overwrites every column of the row whose Image_id equals ID. The result is 1 when the
		/// statement ran without throwing, even if no row matched, because the affected-row count
		/// from ExecuteNonQuery is not read. It is 0 on any exception.
		/// </summary>
		public int Update()
		{
            int i = 0;
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);

			try
			{
				string sql = @"UPDATE [core].[Image] SET [Name]=@Name,[HumanName]=@HumanName,[Description]=@Description,[Data]=@Data,[Type]=@Type WHERE [Image_id]= @Id";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
				command.Parameters.AddWithValue("@Id", ID);
				command.Parameters.AddWithValue("@Name", Name);
				command.Parameters.AddWithValue("@HumanName", HumanName);
				command.Parameters.AddWithValue("@Description", Description);
				command.Parameters.AddWithValue("@Data", Data);
                command.Parameters.AddWithValue("@Type", Type);
				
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
        /// Removes the row keyed by ID. As in Update, 1 means the command ran without an exception,
        /// not that a row existed, and 0 means it threw.
        /// </summary>
        public int Delete()
        {
            int i = 0;
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);

			try
			{
				string sql = @"DELETE FROM [core].[Image] WHERE [Image_id]=@Id";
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
		/// Without a matching row, the object keeps its defaults: ID 0, empty strings and null
		/// Data. Any exception also gives a fresh default object, so callers check ID to see
		/// whether anything loaded.
		/// </summary>
		public static ImageC Read(long Id)
        {
            ImageC classC = new ImageC();
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);
			try
			{
				string sql = @"SELECT [Image_id],[Name],[HumanName],[Description],[Data],[Type] FROM [core].[Image] WHERE [Image_id]= @Id";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
				command.Parameters.AddWithValue("@Id", Id);
					
				connection.Open();
				SqlDataReader rdr = command.ExecuteReader();
				if (rdr.HasRows)
				{
					rdr.Read();
                    // Each cast throws if its column holds NULL or has another type. The catch
                    // then replaces classC, so fields already copied from the row are dropped
                    // rather than half-filled.
                    classC.ID = (long)rdr["Image_id"];
                    classC.Name = (string)rdr["Name"];
                    classC.HumanName = (string)rdr["HumanName"];
                    classC.Description = (string)rdr["Description"];
                    classC.Data = (byte[])rdr["Data"];
                    classC.Type = (string)rdr["Type"];
                }
                
            }
            catch (Exception e)
            {
                classC = new ImageC();
            }
            finally
			{
				connection.Close();
			}
			
            return classC;
        }

		/// <summary>
		/// Same result rules as Read. If several rows share the name, only the first one the reader
		/// returns is used, and the query sets no order among them.
		/// </summary>
		public static ImageC GetByName(string Name)
        {
            ImageC classC = new ImageC();
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);
			try
			{
				string sql = @"SELECT [Image_id],[Name],[HumanName],[Description],[Data],[Type] FROM [core].[Image] WHERE [Name]= @Name";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
				command.Parameters.AddWithValue("@Name", Name);
					
				connection.Open();
				SqlDataReader rdr = command.ExecuteReader();
				if (rdr.HasRows)
				{
					rdr.Read();
                    classC.ID = (long)rdr["Image_id"];
                    classC.Name = (string)rdr["Name"];
                    classC.HumanName = (string)rdr["HumanName"];
                    classC.Description = (string)rdr["Description"];
                    classC.Data = (byte[])rdr["Data"];
                    classC.Type = (string)rdr["Type"];
                }
                
            }
            catch (Exception e)
            {
                classC = new ImageC();
            }
            finally
			{
				connection.Close();
			}
			
            return classC;
        }

		/// <summary>
		/// Returns an empty list on error; rows added before a failure are dropped, so no partial
		/// result comes back.
		/// </summary>
		public static List<ImageC> GetAll()
        {
			List<ImageC> classlist = new List<ImageC>();
			ImageC classC = new ImageC();
			string _connectionString = DB.GetConnectionString("DefaultConnection");
			SqlConnection connection = new SqlConnection(_connectionString);
            try
            {
				string sql = @"SELECT [Image_id],[Name],[HumanName],[Description],[Data],[Type] FROM [core].[Image]";
				SqlCommand command = new SqlCommand(sql);
				command.Connection = connection;
					
				connection.Open();
				SqlDataReader rdr = command.ExecuteReader();
                while (rdr.Read())
                {
                    // A new object per row is needed; reusing one instance would fill the list
                    // with the same reference, all showing the last row.
                    classC = new ImageC();
                    classC.ID = (long)rdr["Image_id"];
                    classC.Name = (string)rdr["Name"];
                    classC.HumanName = (string)rdr["HumanName"];
                    classC.Description = (string)rdr["Description"];
                    classC.Data = (byte[])rdr["Data"];
                    classC.Type = (string)rdr["Type"];
                    classlist.Add(classC);
				}
			}
            catch (Exception e)
            {
                classlist = new List<ImageC>();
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
