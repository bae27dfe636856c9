/*
 * Stores page access rules in core.PageACL and checks them against the current user. Each rule
 * pairs a Url fragment with one name or role to allow (UsrAllow) and one to deny (UsrDeny). The
 * create, read, update and delete members work the same way as the other data classes: one
 * connection per call, parameterized SQL, and swallowed errors reported as 0 or empty results.
 * hasAccess collects every rule whose Url occurs inside the requested url. It then decides from
 * the principal's name and roles, and a matching deny overrides any allow.
 */
#nullable disable warnings
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Security.Principal;
using CoreComponents;

namespace CoreComponents.Data
{
    public class PageACLC
    {
        public long ID { get; set; }
        public string Url { get; set; } = "";
        public string UsrAllow { get; set; } = "";
        public string UsrDeny { get; set; } = "";

        /// <summary>
        /// Inserts a rule and returns the new PageACL_id from the OUTPUT clause. It returns 0 if
        /// the insert throws or no row comes back. The ID property is left unchanged.
        /// </summary>
        public long Create()
        {
            long ReturnPageACLId = 0;
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "INSERT INTO [core].[PageACL] ([Url],[UsrAllow],[UsrDeny]) OUTPUT Inserted.PageACL_id " +
                         "VALUES(@Url,@UsrAllow,@UsrDeny)";
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            command.Parameters.AddWithValue("@Url", Url);
            command.Parameters.AddWithValue("@UsrAllow", UsrAllow);
            command.Parameters.AddWithValue("@UsrDeny", UsrDeny);
            try
            {
                //Open connection
                connection.Open();
                //Get returned Reader
                SqlDataReader sqlReader = command.ExecuteReader();
                if (sqlReader.Read()) //if a row is available  
                {
                    ReturnPageACLId = sqlReader.GetInt64(0);
                }
            }
            catch (Exception error)
            {
            }
            finally
            {
                connection.Close();
            }
            return ReturnPageACLId;
        }

        /// <summary>
        /// Rewrites Url, UsrAllow and UsrDeny for the row whose PageACL_id equals ID. It returns 1
        /// whenever no exception occurs, even if no row matched, and 0 on any error.
        /// </summary>
        public int Update()
        {
            int ReturnValue = 0;
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "UPDATE [core].[PageACL] SET [Url]=@Url,[UsrAllow]=@UsrAllow,[UsrDeny]=@UsrDeny WHERE [PageACL_id]= @Id";
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            command.Parameters.AddWithValue("@Id", ID);
            command.Parameters.AddWithValue("@Url", Url);
            command.Parameters.AddWithValue("@UsrAllow", UsrAllow);
            command.Parameters.AddWithValue("@UsrDeny", UsrDeny);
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
        /// Deletes the rule with PageACL_id equal to ID. It returns 1 if no exception occurs,
        /// whether or not a row existed, and 0 otherwise.
        /// </summary>
        public int Delete()
        {
            int ReturnValue = 0;
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "DELETE FROM [core].[PageACL] WHERE [PageACL_id]=@Id";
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
        /// Loads one rule by id, or returns a new object with ID 0 when no row matches or anything
        /// throws.
        /// </summary>
        public static PageACLC Read(long Id)
        {
            PageACLC ReturnModel = new PageACLC();
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "SELECT [PageACL_id],[Url],[UsrAllow],[UsrDeny] FROM [core].[PageACL] WHERE [PageACL_id]= @Id";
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
                    // Fields are read by position, so the SELECT column order must stay id, Url,
                    // UsrAllow, UsrDeny. GetString throws on NULL, so a rule with any NULL text
                    // column reads as an empty object.
                    ReturnModel.ID = reader.GetInt64(0);
                    ReturnModel.Url = reader.GetString(1);
                    ReturnModel.UsrAllow = reader.GetString(2);
                    ReturnModel.UsrDeny = reader.GetString(3);
                }
            }
            catch (Exception error)
            {
                ReturnModel = new PageACLC();
            }
            finally
            {
                connection.Close();
            }
            return ReturnModel;
        }

        /// <summary>
        /// Returns every rule, unordered, using the same positional mapping as Read. A NULL text
        /// column in any row throws, and the catch then returns an empty list.
        /// </summary>
        public static List<PageACLC> GetAll()
        {
            List<PageACLC> ReturnModel = new List<PageACLC>();
            PageACLC Model = new PageACLC();
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            string sql = "SELECT [PageACL_id],[Url],[UsrAllow],[UsrDeny] FROM [core].[PageACL]";
            SqlCommand command = new SqlCommand(sql);
            command.Connection = connection;
            try
            {
                //Open connection
                connection.Open();
                //Get returned Reader
                SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    Model = new PageACLC();
                    Model.ID = reader.GetInt64(0);
                    Model.Url = reader.GetString(1);
                    Model.UsrAllow = reader.GetString(2);
                    Model.UsrDeny = reader.GetString(3);
                    ReturnModel.Add(Model);
                }
            }
            catch (Exception error)
            {
                ReturnModel = new List<PageACLC>();
            }
            finally
            {
                connection.Close();
            }
            return ReturnModel;
        }

        /// <summary>
        /// Decides whether User may open url. With no matching rule, or matching rules that have no
        /// non-empty UsrAllow, access is open unless a deny matches. Otherwise the user needs a
        /// name or role equal to some UsrAllow, and any matching UsrDeny overrides that. Example:
        /// rule Url "/admin", UsrAllow "Admins", UsrDeny "guest". A user in role Admins requesting
        /// "/admin/users" gets true. A user outside Admins gets false. If opening the connection or
        /// running the query throws, the result is false.
        /// </summary>
        public static Boolean hasAccess(string url,IPrincipal User)
        {
            Boolean ReturnValue = false;
            // Cleared by the first non-empty UsrAllow.
            Boolean NoAllowRules = true;
            // Set by a name or role match on any UsrDeny. It is checked last, so it wins over
            // every allow.
            Boolean IsDenied = false;
            SqlDataReader reader;
            string ConnString = DB.GetConnectionString("DefaultConnection");
            SqlConnection connection = new SqlConnection(ConnString);
            // CHARINDEX([Url],@url) > 0 matches when the stored Url occurs anywhere in the
            // requested url, not only as a prefix. For example, rule "/admin" matches both
            // "/admin/users" and "/x/admin".
            string sql = "SELECT [UsrAllow],[UsrDeny] FROM [core].[PageACL] WHERE CHARINDEX([Url],@url) > 0";
            SqlCommand command = new SqlCommand(sql);
            command.Parameters.AddWithValue("url", url);
            command.Connection = connection;
            try
            {
                connection.Open();
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string sUsrAllow;
                        // GetString throws on a NULL column. The inner catch turns that into null,
                        // so one NULL field does not abort the whole check.
                        try
                        {
                            sUsrAllow = reader.GetString(0); //[UsrAllow]
                        }
                        catch
                        {
                            sUsrAllow = null;
                        }
                        string sUsrDeny;
                        try
                        {
                            sUsrDeny = reader.GetString(1); //[UsrDeny]
                        }
                        catch
                        {
                            sUsrDeny = null;
                        }

                        //AccessAllowed
                        if (sUsrAllow != null && sUsrAllow != "")
                        {
                            NoAllowRules = false;
                            // Name and role matches each grant access on their own. Once a row
                            // sets ReturnValue to true, later rows with other allow values do not
                            // reset it.
                            if (User.Identity.Name == sUsrAllow)
                            {
                                ReturnValue = true; //logged in User is allowed
                            }
                            if (User.IsInRole(sUsrAllow))
                            {
                                ReturnValue = true; //logged in User is allowed
                            }
                        }

                        // Only null is skipped here, so an empty UsrDeny is still compared with
                        // the name and the roles.
                        if (sUsrDeny != null)
                        {
                            if (User.Identity.Name == sUsrDeny)
                            {
                                IsDenied = true; //logged in User is denied
                                // Reading stops at the first deny because no later row can undo
                                // it.
                                break;
                            }
                            if (User.IsInRole(sUsrDeny))
                            {
                                IsDenied = true; //logged in User is denied
                                break;
                            }
                        }
                    }
                }
                // Applies the open default, which also covers the case where no rule matched the
                // url at all.
                if (NoAllowRules)
                {
                    ReturnValue = true;
                }
                // Applied after the open default so that a deny also overrides it.
                if (IsDenied)
                {
                    ReturnValue = false;
                }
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

    }
}
