/*
 * An ASMX web service that saves uploaded files, hands files back to clients and runs queries
 * against two MySQL databases. Nearly every file path comes from a fixed INI file, so methods that
 * touch files call ReadINI first; until it runs, the path fields are empty. KU saves an upload
 * and, for VKU uploads, takes a three-step route: base64 to gzip to DataSet XML, then one kus
 * update per row. The mail methods (WM_Sent, WM_Get, and FetchData3) check a name and a password
 * hash, then read or write the Pochta table and the WebMail folder. Fetch results go through
 * SetUtcDateTime before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using MySqlHelper = MySql.Data.Helper.MySqlHelper;
using Ionic.Zip;
using Ionic.Zlib;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Configuration;
using System.Globalization;

namespace CaldeDor
{
    /// <summary>
    /// Summary description for Service1
    /// </summary>
    [WebService(Namespace = "CaldeDor")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Service1 : System.Web.Services.WebService
    {
        /// <summary>
        /// connection and dataAdapter are replaced by each query method, so their values belong to
        /// the most recent call on this instance.
        /// </summary>
        public MySqlConnection connection;
        public MySqlDataAdapter dataAdapter;
        /// <summary>
        /// sql_con is reassigned by SetConnection and UpdateKus and shared by Select, Insert,
        /// Update and RefreshTable; those methods declare a local sql_cmd that hides this field.
        /// </summary>
        public MySqlConnection sql_con;
        public MySqlCommand sql_cmd;
        public MySqlDataAdapter DB;

        /// <summary>
        /// Shared result set: every method clears its tables before Fill, so Tables[0] is always
        /// the latest query's result.
        /// </summary>
        public DataSet dataSet = new DataSet();

        /// <summary>
        /// DT holds the table built by the last of KU, LastWrite or WM_Get; DS1 is recreated by
        /// GetErrAndPotv before Get_ErrorFile_PotvLich fills it.
        /// </summary>
        public DataTable DT = null;
        public DataSet DS1 = null;

        /// <summary>
        /// INI and the path fields below are filled only by ReadINI.
        /// </summary>
        IniFile INI = null;
        string pathDir = string.Empty;
        string pathErr = string.Empty;
        string pathArx = string.Empty;
        string pathPotv = string.Empty;
        public string pathBlack = string.Empty;
        public string Emb_Kod = string.Empty;

        public string pathWebMail = string.Empty;
        public string pathInBox = string.Empty;
        public string pathOutBox = string.Empty;

        /// <summary>
        /// Result of KU; other methods declare a local rez that hides this field.
        /// </summary>
        public string rez = "0";

        /// <summary>
        /// Set by FetchData2 and FetchData5, whose finally blocks and delete loops read them back.
        /// </summary>
        public FileInfo[] files = null;
        public DirectoryInfo dir = null;
        public string ZipFileName = string.Empty;

        /// <summary>
        /// Read when the instance is constructed; a missing connection-string entry makes indexing
        /// return null, and construction then fails on .ConnectionString.
        /// </summary>
        public string connectstrConsul = ConfigurationManager.ConnectionStrings["MySQLConsulConnString"].ConnectionString;
        public string connectstrWebMail = ConfigurationManager.ConnectionStrings["MySQLWebMailConnString"].ConnectionString;

        [WebMethod]
        public string HW(string in_text)
        {
            // For example, "abc" returns "Hello World abc".
            return "Hello World " + in_text;
        }

        [WebMethod]
        public string KU(string str, string tname)
        {
            // Reset because rez is an instance field, not a local.
            rez = "0";
            string s = string.Empty;

            // Returns "0" when there is nothing to process, "-1" when the INI file is missing, and
            // "-1 | message" when an exception is caught.
            if (ReadINI() == -1) return "-1";

            try
            {
                // Example: tname "VKU_5" gives pathDir + "VKU_5-<32 hex>.xml". pathDir is
                // concatenated directly, so it must end with a separator; otherwise InFolder's
                // root check rejects the path. A tname with "..\" that leaves pathDir also throws.
                string filePath = InFolder(pathDir, pathDir + tname + "-" + Guid.NewGuid().ToString("N") + ".xml");
                FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                byte[] arrByte = System.Text.Encoding.UTF8.GetBytes(str);
                fs.Write(arrByte, 0, arrByte.Length);
                fs.Close();

                if (!File.Exists(filePath))
                { 
                    rez = "-1 | Не могу сохранить!"; 
                }
                else
                {
                    // Case-sensitive test on the whole path, including pathDir, not only on tname.
                    if (filePath.IndexOf("VKU") != -1)
                    {
                        // Read_File expects the saved text to be base64 of gzip-compressed DataSet
                        // XML; any decoding failure ends up in the catch below.
                        DataSet ds = Read_File(filePath);

                        // Only the first table is used; a DataSet with no tables throws here.
                        DT = ds.Tables[0];

                        foreach (DataRow dr in DT.Rows)
                        {
                            Dictionary<string, object> dic = new Dictionary<string, object>();
                            Dictionary<string, object> dicCondition = new Dictionary<string, object>();

                            dic["status"] = "7";
                            dic["add_info"] = "Успешно принят на временный консульский учет!";
                            dicCondition["id"] = dr["id"];
                            // Each row is updated in its own transaction, and rez keeps only the
                            // last row's result. For example, three rows where only the last
                            // update fails return "-1". An empty table leaves "0".
                            rez = UpdateKus(dic, dicCondition);
                        }
                    }
                    else
                    {
                        // A non-VKU upload stays on disk unprocessed and returns "0".
                        return rez;
                    }
                }
            }
            catch (Exception ex)
            {
                rez = "-1 | " + ex.Message;
            }
            return rez;
        }

        /// <summary>
        /// Decodes a saved upload in four steps: base64 text to a temp file, gzip to a string, that
        /// string rewritten as UTF-8 to the same temp name, and finally DataSet.ReadXml. The temp
        /// file is created in the process's current directory.
        /// </summary>
        private DataSet Read_File(string FileName)
        {
            string str, strFile;
            string strTemp = string.Empty;
            strFile = Directory.GetCurrentDirectory() + "\\tmp-" + Guid.NewGuid().ToString("N") + ".xml";
            FileStream fs = new FileStream(FileName, FileMode.Open);
            StreamReader sr = new StreamReader(fs);
            str = sr.ReadToEnd();
            fs.Close();
            fs.Dispose();
            // Throws FormatException if the file content is not valid base64.
            byte[] bytes = Convert.FromBase64String(str);
            FileStream fs1 = File.Create(strFile);
            fs1.Write(bytes, 0, bytes.Length);
            fs1.Close();
            str = LoadCompressedFile(strFile);
            // The compressed temp file is deleted and then recreated under the same name, this
            // time holding the decompressed text.
            File.Delete(strFile);
            fs1 = File.Create(strFile);
            byte[] arrByte = System.Text.Encoding.UTF8.GetBytes(str);
            fs1.Write(arrByte, 0, arrByte.Length);
            fs1.Close();
            fs1.Dispose();
            DataSet ds = new DataSet();
            ds.ReadXml(strFile);
            File.Delete(strFile);
            return ds;
        }

        /// <summary>
        /// Ionic.Zlib GZipStream decompresses the whole file into one string. Closing the reader
        /// also closes the gzip stream and the file stream under it.
        /// </summary>
        private string LoadCompressedFile(string filename)
        {
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            GZipStream inStream = new GZipStream(fs, CompressionMode.Decompress);
            StreamReader sr = new StreamReader(inStream);
            string str = sr.ReadToEnd();
            sr.Close();
            return str;
        }

        [WebMethod]
        public DataTable Version(DataTable DT)
        {
            // Client sends rows with FileName, FileVersion, FileNewVersion and File columns. The
            // same table comes back, with the last two filled for files that differ.
            string path = string.Empty;
            string fileVers = string.Empty;

            if (ReadINI() == -1) return null; 

            string pathUpDate = pathDir + "\\UpDate\\";
            CheckAndCreate(pathUpDate);

            // Versions are compared as plain strings, not as numbers. So "1.0" against "1.0.0"
            // counts as a change, and a server file older than the client's is also sent.
            foreach (DataRow dr in DT.Rows)
            {
                // A FileName that resolves outside the UpDate folder makes InFolder throw; nothing
                // here catches it, so the exception leaves the web method.
                path = InFolder(pathUpDate, pathUpDate + dr["FileName"]);
                if (File.Exists(path))
                {
                    fileVers = FileVersionInfo.GetVersionInfo(path).ProductVersion;
                    if (fileVers != dr["FileVersion"].ToString())
                    {
                        dr["FileNewVersion"] = fileVers;
                        FileStream fileBin = File.OpenRead(path);
                        byte[] fileContent = new byte[fileBin.Length];
                        fileBin.Read(fileContent, 0, fileContent.Length);
                        fileBin.Close();
                        dr["File"] = fileContent;
                    }
                }
            }
            return DT;
        }

        [WebMethod]
        public DataTable LastWrite(DataTable DT1)
        {
            string path = string.Empty;

            if (ReadINI() == -1) return null;

            // Builds a fresh table holding only files newer than the client's copy. Unlike
            // Version, it does not echo back the client's table.
            DT = new DataTable("DIC1");
            DT.Columns.Add(new DataColumn("FileName", System.Type.GetType("System.String")));
            DT.Columns.Add(new DataColumn("FileLastWrite", System.Type.GetType("System.DateTime")));
            DT.Columns.Add(new DataColumn("File", System.Type.GetType("System.Byte[]")));

            string pathUpDate = pathDir + "\\UpDate\\";
            CheckAndCreate(pathUpDate);
            DirectoryInfo dir = new DirectoryInfo(pathUpDate);

            foreach (DataRow dr in DT1.Rows)
            {
                path = InFolder(pathUpDate, pathUpDate + dr["FileName"].ToString());
                if (File.Exists(path))
                {
                    DateTime dt = File.GetLastWriteTimeUtc(path);
                    // DateTime comparison ignores Kind, so the client's value is treated as UTC.
                    // Example: server 10:05 UTC against client 10:00 is returned; equal times are
                    // not.
                    if (dt > Convert.ToDateTime(dr["FileLastWrite"]))
                    {
                        DataRow dc = DT.NewRow();
                        dc["FileName"] = dr["FileName"].ToString();
                        // The server's UTC time goes back to the client, so storing it avoids the
                        // same file being sent again on the next call.
                        dc["FileLastWrite"] = dt;

                        FileStream fileBin = File.OpenRead(path);
                        byte[] fileContent = new byte[fileBin.Length];
                        fileBin.Read(fileContent, 0, fileContent.Length);
                        fileBin.Close();
                        dc["File"] = fileContent;

                        DT.Rows.Add(dc);
                    }
                }
            }
            return DT;
        }

        [WebMethod]
        public string WM_Sent(DataTable dtb, string name, string secr)
        {
            // Returns "0" on success, "-2" if an insert fails, or a message string when the name
            // is unknown or the hash does not match.
            string rez = "0";

            if (ReadINI() == -1) return "-1";

            connection = new MySqlConnection(connectstrWebMail);
            dataAdapter = new MySqlDataAdapter("", connection);
            dataAdapter.SelectCommand.CommandText = "select password from users where name=@name";
            dataAdapter.SelectCommand.Parameters.AddWithValue("@name", name);
            dataSet.Tables.Clear();
            dataAdapter.Fill(dataSet);
            if (dataSet.Tables[0].Rows.Count == 0) return "Фойдаланувчи" + name + " топилмади!";
            // secr must equal the lowercase hex MD5 of the stored password, compared ordinally.
            // For example, a stored "abc" needs secr "900150983cd24fb0d6963f7d28e17f72".
            string hash = GetMD5Hash(dataSet.Tables[0].Rows[0]["password"].ToString());
            if (hash != secr) return name + " фойдаланувчисига рухсат ёпилган";

            try
            {
                Dictionary<string, object> dic = new Dictionary<string, object>();
                foreach (DataRow dr in dtb.Rows)
                {
                    // One dictionary is reused, cleared for each row.
                    dic.Clear();
                    dic["Qaerdan"] = dr["from"];
                    dic["Qaerga"] = dr["to"];
                    dic["Subject"] = dr["Subject"];
                    string ext = System.IO.Path.GetExtension(dr["filename"].ToString());
                    string strPath = System.IO.Path.GetFileNameWithoutExtension(dr["filename"].ToString());
                    // Example: "report.pdf" becomes "report==<32 hex>.pdf". The stored name is
                    // relative, and WM_Get rebuilds the full path under pathWebMail.
                    strPath = strPath + "==" + Guid.NewGuid().ToString("N") + ext;
                    dic["filename"] = strPath;
                    strPath = pathWebMail + "\\" + strPath;
                    dic["create_date"] = dr["create_date"];
                    dic["file_size"] = dr["file_size"];
                    dic["sent_date"] = DateTime.Now;
                    dic["status"] = 0;
                    // Insert catches its own errors and returns 0, which stops the loop. Rows
                    // handled before the failure stay inserted, and their files stay written.
                    if (Insert("Pochta", dic) == 0) return "-2";

                    // A row named exactly "TASDIQ" gets only a database row and no file.
                    if (dr["filename"].ToString() != "TASDIQ")
                    {
                        // b01 must hold a byte array; a DBNull value makes the cast throw, and the
                        // catch below rethrows it.
                        Byte[] bt = (Byte[])dr["b01"];
                        if (bt != null)
                        {
                            FileStream fs;
                            fs = File.Open(strPath, FileMode.Create);
                            fs.Write(bt, 0, bt.Length);
                            fs.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rewrapped as a plain Exception that carries only the message.
                throw new Exception(ex.Message);
            }
            return rez;
        }

        [WebMethod]
        public DataTable WM_Get(string str_id, string name, string secr)
        {
            // The return value is ignored here, unlike in the other methods.
            ReadINI();

            connection = new MySqlConnection(connectstrWebMail);

            dataAdapter = new MySqlDataAdapter("", connection);
            dataAdapter.SelectCommand.CommandText = "select password from users where name=@name";
            dataAdapter.SelectCommand.Parameters.AddWithValue("@name", name);
            dataSet.Tables.Clear();
            dataAdapter.Fill(dataSet);
            // Returns null both for an unknown name and for a hash mismatch, so the caller cannot
            // tell the two apart.
            if (dataSet.Tables[0].Rows.Count == 0) return null; //2 - нет такого пользователя в базе
            string hash = GetMD5Hash(dataSet.Tables[0].Rows[0]["password"].ToString());
            if (hash != secr) return null;

            // Result rows pair each Pochta id with its file bytes; ids whose path contains
            // "TASDIQ" get a row with B01 left as DBNull.
            DT = new DataTable("data");
            DT.Columns.Add(new DataColumn("Id", System.Type.GetType("System.Int32")));
            DT.Columns.Add(new DataColumn("B01", System.Type.GetType("System.Byte[]")));

            string pathExt = string.Empty;
            // Example: str_id "3, 5,x,7" becomes "id in (3,5,7)"; input with no valid id becomes
            // "in (NULL)", which matches no rows.
            string str = "select id,filename from Pochta where id in (" + SafeIdList(str_id) + ")";
            try
            {
                connection = new MySqlConnection(connectstrWebMail);
                dataAdapter = new MySqlDataAdapter("", connection);
                dataAdapter.SelectCommand.CommandText = str;
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);
                foreach (DataRow dr in dataSet.Tables[0].Rows)
                {
                    pathExt = pathWebMail + "\\" + dr["filename"].ToString();
                    if (pathExt.IndexOf("TASDIQ") == -1)
                    {
                        // A missing file throws FileNotFoundException, which is rethrown, so no
                        // table is returned.
                        FileStream fileBin = File.OpenRead(pathExt);
                        byte[] fileContent = new byte[fileBin.Length];
                        fileBin.Read(fileContent, 0, fileContent.Length);
                        fileBin.Close();
                        DataRow DR = DT.NewRow();

                        DR["Id"] = dr["Id"];
                        DR["B01"] = fileContent;
                        DT.Rows.Add(DR);
                    }
                    else
                    {
                        DataRow DR = DT.NewRow();
                        DR["Id"] = dr["Id"];
                        DT.Rows.Add(DR);
                    }
                }
                // Returning inside try still runs the finally block that closes the connection.
                return DT;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }
        }

        [WebMethod]
        public void WM_Update(string str_id)
        {
            // Sets status to 1 for the listed Pochta ids, using the same id filtering as WM_Get.
            string str = "update Pochta set status = 1 where id in (" + SafeIdList(str_id) + ")";
            connection = new MySqlConnection(connectstrWebMail);
            MySqlCommand comm = connection.CreateCommand();
            comm.CommandText = str;
            try
            {
                connection.Open();
                comm.ExecuteNonQuery();
            }
            finally
            {
                connection.Close();
            }
        }

        private static string SafeIdList(string str_id)
        {
            // Keeps only the comma-separated pieces that parse as long after trimming, then writes
            // them back in invariant form. Example: "12, 007,0x3,-4" gives "12,7,-4". A null or
            // fully invalid input gives "NULL".
            List<string> ids = new List<string>();
            foreach (string part in (str_id ?? string.Empty).Split(','))
            {
                long id;
                if (long.TryParse(part.Trim(), out id)) ids.Add(id.ToString(CultureInfo.InvariantCulture));
            }
            return ids.Count == 0 ? "NULL" : string.Join(",", ids);
        }

        [WebMethod]
        public DataSet FetchData(string Query)
        {
            try
            {
                // Runs the caller's SQL text as-is on the Consul database. Fill opens and closes
                // the connection itself.
                connection = new MySqlConnection(connectstrConsul);
                dataAdapter = new MySqlDataAdapter("", connection);
                dataAdapter.SelectCommand.CommandText = Query;
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }

            // A statement that returns no result set leaves no table, so Tables[0] throws here,
            // outside the try.
            return SetUtcDateTime(dataSet.Tables[0]);
        }

        /// <summary>
        /// Merges every "kod-*.xml" file in the potv folder into one table, deletes those files,
        /// and returns the table, or null when none match. Example: kod 42 matches "42-a.xml" but
        /// not "420-a.xml".
        /// </summary>
        [WebMethod]
        public DataTable FetchData2(int kod)
        {
            DataTable dt = new DataTable();
            DataSet ds = new DataSet();
            try
            {
                if (ReadINI() == -1) return null;

                dir = new DirectoryInfo(pathPotv);
                files = dir.GetFiles(kod.ToString() + "-*.xml");

                foreach (FileInfo fi in files)
                {
                    // DataTable.ReadXml cannot infer a schema, so each file must carry an inline
                    // schema; each later file appends its rows to the same table.
                    dt.ReadXml(fi.FullName);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
                if (files == null || files.Length == 0) dt = null;
            }
            if (dt != null)
            {
                // Files are deleted only after all of them were read; a read failure rethrows
                // above and deletes nothing.
                foreach (FileInfo fi in files) File.Delete(fi.FullName);
                ds = SetUtcDateTime(dt);
            }
            if (dt == null) return null;
            else return ds.Tables[0];
            
        }

        /// <summary>
        /// Checks user str against hash str1 exactly as WM_Sent does, then runs Query on the same
        /// WebMail connection. Returns null on a failed check.
        /// </summary>
        [WebMethod]
        public DataSet FetchData3(string Query, string str, string str1)
        {
            try
            {
                connection = new MySqlConnection(connectstrWebMail);
                dataAdapter = new MySqlDataAdapter("", connection);
                dataAdapter.SelectCommand.CommandText = "select password from users where name=@name";
                dataAdapter.SelectCommand.Parameters.AddWithValue("@name", str);
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);
                if (dataSet.Tables[0].Rows.Count == 0) return null;
                string hash = GetMD5Hash(dataSet.Tables[0].Rows[0]["password"].ToString());
                if (hash != str1) return null;
                // The @name parameter is cleared so it is not sent along with the caller's query.
                dataAdapter.SelectCommand.Parameters.Clear();
                dataAdapter.SelectCommand.CommandText = Query;
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }

            return SetUtcDateTime(dataSet.Tables[0]);
        }

        /// <summary>
        /// Same as FetchData, but runs against the WebMail database.
        /// </summary>
        [WebMethod]
        public DataSet FetchData4(string Query)
        {
            try
            {
                connection = new MySqlConnection(connectstrWebMail);
                dataAdapter = new MySqlDataAdapter("", connection);
                dataAdapter.SelectCommand.CommandText = Query;
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }

            return SetUtcDateTime(dataSet.Tables[0]);
        }

        /// <summary>
        /// Prunes old archives, zips the current "kod-*.xml" files from the annul folder into a new
        /// archive, then merges them into one table. Returns that table after deleting the source
        /// files, or null if none matched.
        /// </summary>
        [WebMethod]
        public DataTable FetchData5(int kod)
        {
            DataTable dt = new DataTable();
            DataSet ds = new DataSet();
            //сжатый архив для черного списка сохраняем к себе на сервер 
            try
            {
                if (ReadINI() == -1) return null;

                // pathBlack is concatenated directly, so it must end with a separator for "Arxive"
                // to be a subfolder.
                string pathArxBlack = pathBlack + "Arxive";
                CheckAndCreate(pathArxBlack);
                ZipFileName = pathArxBlack + "\\" + kod.ToString() + "-" + Guid.NewGuid().ToString("N").ToUpper() + ".zip";

                DirectoryInfo di = new DirectoryInfo(pathArxBlack);
                var filesBlack = di.GetFiles(kod.ToString() + "-*.zip").OrderBy(f => File.GetCreationTime(f.FullName));
                int i = 0;

                // Pruning runs before the new archive is made, so up to 10 archives remain
                // afterward. Example: 12 existing gives delFile 3, the 3 oldest by creation time
                // are deleted, and one is added. With fewer than 9, delFile is negative and
                // nothing is deleted.
                int delFile = filesBlack.Count() - 9; //Удаляем архивы черного списка, кроме 9 последних
                foreach (var f in filesBlack)
                    if (i++ < delFile) File.Delete(f.FullName);
            }
            catch(Exception ex)
            {
                throw new Exception(ex.Message + "," + (ex.InnerException != null ? ex.InnerException.Message : string.Empty));
            }
            try
            {
                dir = new DirectoryInfo(pathBlack);
                files = dir.GetFiles(kod.ToString() + "-*.xml");
                // The archive is written before the XML is read, so it is saved even if a later
                // ReadXml fails.
                using (ZipFile zip = new ZipFile(ZipFileName))
                {
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    zip.UseUnicodeAsNecessary = true;
                    foreach (FileInfo fi in files)
                        zip.AddFile(fi.FullName);
                    zip.Save();
                }

                foreach (FileInfo fi in files)
                {
                   dt.ReadXml(fi.FullName);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (files.Length == 0) dt = null;
            }
            if (dt != null)
            {
                foreach (FileInfo fi in files) File.Delete(fi.FullName);
                ds = SetUtcDateTime(dt);
            }
            if (dt == null) return null;
            else return ds.Tables[0];
            
        }

        [WebMethod]
        public string UpdateStatus(int id, int kod)
        {
            //Kod olingandan so'ng pak_id bo'yicha ANKETA jadvalida p_status maydoni kod bilan almashtiriladi

            string rez = "0";
            try
            {
                connection = new MySqlConnection(connectstrConsul);
                MySqlCommand comm = connection.CreateCommand();
                // Both values are ints, so each quoted value holds only digits and an optional
                // minus sign.
                comm.CommandText = "Update anketa_new set p_status ='" + kod + "' where p_id='" + id + "'";
                connection.Open();
                comm.ExecuteNonQuery();
                // Returns "1" on success; failures are rethrown instead of returned.
                rez = "1";
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }
            return rez;
        }

        [WebMethod]
        public DataSet GetErrAndPotv(string ekod)
        {
            // DS1 is recreated on each call, so tables from an earlier call on this instance are
            // not carried over.
            if (ReadINI() == -1) return null;
            DS1 = new DataSet();
            return Get_ErrorFile_PotvLich(ekod);
        }

        [WebMethod]
        public string UpdateVku(string id, int kod, string msg)
        {
            string rez = "0";
            Dictionary<string, object> dic = new Dictionary<string, object>();
            Dictionary<string, object> dicCondition = new Dictionary<string, object>();

            // kod 9 and 8 set fixed text; kod 6 stores the caller's msg. Any other kod passes an
            // empty set of columns to UpdateKus.
            if (kod == 9)
            {
                dic["status"] = "9";
                dic["add_info"] = "Принят консулом";
            }
            else if (kod == 6)
            {
                dic["status"] = "6";
                dic["add_info"] = msg;
            }
            else if (kod == 8)
            {
                dic["status"] = "8";
                dic["add_info"] = "Удален консулом";
            }
            dicCondition["id"] = id;
            rez = UpdateKus(dic, dicCondition);
            return rez;
        }

        /// <summary>
        /// Updates table kus for the row matching dicCondition inside one transaction. Returns "0"
        /// on commit and "-1" if the update or commit throws, after rolling back. A failure in Open
        /// is not caught here.
        /// </summary>
        private string UpdateKus(Dictionary<string, object> dic, Dictionary<string, object> dicCondition)
        {
            string rez = "-1";
            
            sql_con = new MySqlConnection(connectstrConsul);
            using (MySqlCommand sql_cmd = new MySqlCommand())
            {
                sql_cmd.Connection = sql_con;
                sql_con.Open();
                MySqlHelper helper = new MySqlHelper(sql_cmd);

                helper.BeginTransaction();
                try
                {
                    helper.Update("kus", dic, dicCondition);
                    helper.Commit();
                    rez = "0";
                }
                catch (Exception ex)
                {
                    helper.Rollback();
                }
                sql_con.Close();
            }
            return rez;
        }

        private DataSet Get_ErrorFile_PotvLich(string emb_kod)
        {
            string s = string.Empty;
            DataTable dtb = new DataTable("Err");

            DataTable dtbPotv = new DataTable();

            

            string pathArxErrors = pathArx + "errors\\";
            CheckAndCreate(pathArx);
            CheckAndCreate(pathArxErrors);
            try
            {
                // The return values are unused; these calls only throw when emb_kod leads outside
                // the folders. The empty catch below then returns DS1 with no tables.
                InFolder(pathErr, pathErr + emb_kod);
                InFolder(pathPotv, pathPotv + emb_kod);
                string fileMask = emb_kod + ".???*.xml";
                string[] FileList = Directory.GetFiles(pathErr, fileMask);
                dtb.Clear();
                for (int i = 0; i < FileList.Length; i++)
                {
                    // ReadXml appends each file's rows to one table. Each file is then moved into
                    // the archive under a new unique name, so it is not read again.
                    dtb.ReadXml(FileList[i]);
                    s = emb_kod + "-Err-" + Guid.NewGuid().ToString("N") + ".xml";
                    File.Move(FileList[i], pathArxErrors + s);
                }
                // If anything throws after this, DS1 keeps the Err table only. Files moved before
                // the failure stay archived, since the catch discards the error.
                DS1.Tables.Add(dtb);
            
                pathArxErrors = pathArx + "potv_lich\\";
                CheckAndCreate(pathArxErrors);

                fileMask = emb_kod + "-*.xml";
                FileList = Directory.GetFiles(pathPotv, fileMask);
                dtbPotv.Clear();
                for (int i = 0; i < FileList.Length; i++)
                {
                    dtbPotv.ReadXml(FileList[i]);
                    s = emb_kod + "-Potv-" + Guid.NewGuid().ToString("N") + ".xml";
                    File.Move(FileList[i], pathArxErrors + s);
                }
                DS1.Tables.Add(dtbPotv);
            }
            catch { }
            return DS1;
        }

        public int ReadINI()
        {
            // Returns -1 if the INI file is missing. Otherwise it reads the "path" section keys
            // dir, err, arx, potv and annul, creates the base and WebMail folders, and returns 0.
            string iniFileName = @"c:\MyKU.ini";
            if (!File.Exists(iniFileName)) return -1;
            INI = new IniFile(iniFileName);
            pathDir = INI.IniReadValue("path", "dir");
            pathErr = INI.IniReadValue("path", "err");
            pathArx = INI.IniReadValue("path", "arx");
            pathPotv = INI.IniReadValue("path", "potv");
            pathBlack = INI.IniReadValue("path", "annul");

            CheckAndCreate(pathDir);

            pathWebMail = pathDir + "\\WebMail";
            CheckAndCreate(pathWebMail);

            return 0;
        }

        /// <summary>
        /// Creates path if it does not exist. An empty or invalid path makes CreateDirectory throw,
        /// and the error is rewrapped as a plain Exception.
        /// </summary>
        private void CheckAndCreate(string path)
        {
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>Returns path if it lies inside folder, else throws: a client's name may not lead out of its folder.</summary>
        private static string InFolder(string folder, string path)
        {
            // Both paths are made absolute with the platform separator. A separator is added to
            // the root so that "C:\data" does not accept "C:\data2\x". The comparison is ordinal,
            // so a path that differs from folder only in letter case is rejected.
            char sep = Path.DirectorySeparatorChar;
            string root = Path.GetFullPath(folder.Replace('\\', sep)).TrimEnd(sep) + sep;
            if (!Path.GetFullPath(path.Replace('\\', sep)).StartsWith(root, StringComparison.Ordinal))
                throw new UnauthorizedAccessException(path + " lies outside " + folder);
            return path;
        }

        /// <summary>
        /// Maps each byte to the char with the same code, e.g. 0x41 to 'A', with no text decoding.
        /// </summary>
        private static string ByteArrayToString(byte[] b)
        {
            int len = b.Length;
            char[] c = new char[len];
            for (int i = 0; i < len; i++)
            {
                c[i] = (char)b[i];
            }
            return new string(c);
        }

        /// <summary>
        ///    This method is used to fix data clipping when used to transfer data over remoting calls.
        /// </summary>
        private DataSet SetUtcDateTime(DataTable sr)
        {
            // Builds a new DataSet because sr already belongs to another DataSet, and a table
            // cannot belong to two DataSets; hence Clone or Copy.
            DataSet ds = new DataSet() { Locale = CultureInfo.InvariantCulture };

            DataTable dt = sr.Clone();
            var changed = false;
            //change the mode of the DataTable to avoid DateTime clipping.
            foreach (DataColumn column in dt.Columns)
            {
                if (column.DataType == Type.GetType("System.DateTime"))
                {
                    // DateTimeMode is set on the empty clone because, once rows exist, it can no
                    // longer be switched to Utc.
                    column.DateTimeMode = DataSetDateTime.Utc;
                    changed = true;
                }
            }

            if (changed)
            {
                // ImportRow copies each row along with its values and row state into the clone
                // that has UTC columns.
                foreach (DataRow row in sr.Rows)
                    dt.ImportRow(row);

                ds.Tables.Add(dt);
            }
            else
            {
                ds.Tables.Add(sr.Copy());
            }

            return ds;
        }

        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the UTF-8 bytes of input; the auth checks
        /// compare it ordinally with the client's value.
        /// </summary>
        private string GetMD5Hash(string input)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(input);
            bs = md5.ComputeHash(bs);
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            foreach (byte b in bs)
            {
                s.Append(b.ToString("x2"));
            }
            return s.ToString();
        }

        public void SetConnection()
        {
            // Every call creates a new WebMail connection, which replaces the one in sql_con.
            sql_con = new MySqlConnection(connectstrWebMail);
        }

        /// <summary>
        /// Runs query in a transaction; on failure it rolls back and returns an empty table, which
        /// looks the same as a query with no rows.
        /// </summary>
        public DataTable Select(string query)
        {
            SetConnection();

            DataTable dtb = new DataTable();
            using (MySqlCommand sql_cmd = new MySqlCommand())
            {
                sql_cmd.Connection = sql_con;
                sql_con.Open();
                MySqlHelper helper = new MySqlHelper(sql_cmd);

                helper.BeginTransaction();
                try
                {
                    dtb = helper.Select(query);
                    helper.Commit();
                }
                catch (Exception ex)
                {
                    helper.Rollback();
                }
                sql_con.Close();
            }
            return dtb;
        }

        /// <summary>
        /// Returns the new row's id from helper.LastInsertRowId after commit, or 0 on failure;
        /// WM_Sent treats 0 as an error.
        /// </summary>
        public long Insert(string TableName, Dictionary<string, object> dic)
        {
            long id = 0;
            SetConnection();
            using (MySqlCommand sql_cmd = new MySqlCommand())
            {
                sql_cmd.Connection = sql_con;
                sql_con.Open();
                MySqlHelper helper = new MySqlHelper(sql_cmd);

                helper.BeginTransaction();
                try
                {
                    helper.Insert(TableName, dic);
                    helper.Commit();
                    id = helper.LastInsertRowId();
                }
                catch (Exception ex)
                {
                    helper.Rollback();
                }
                sql_con.Close();
            }
            return id;
        }

        /// <summary>
        /// Failures are shown through MessageBox.Show and rolled back; nothing reports them to the
        /// caller.
        /// </summary>
        public void Update(string TableName, Dictionary<string, object> dic, Dictionary<string, object> dicCondition)
        {
            SetConnection();

            using (MySqlCommand sql_cmd = new MySqlCommand())
            {
                sql_cmd.Connection = sql_con;
                sql_con.Open();
                MySqlHelper helper = new MySqlHelper(sql_cmd);

                helper.BeginTransaction();
                try
                {
                    helper.Update(TableName, dic, dicCondition);
                    helper.Commit();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    helper.Rollback();
                }
                sql_con.Close();
            }
        }

        /// <summary>
        /// Writes changed rows of dtb back to TableName. The command builder generates the
        /// statements from "select *" and needs a primary or unique key on the table. Returns the
        /// number of rows written, or -1 on error.
        /// </summary>
        public int RefreshTable(string TableName, DataTable dtb)
        {
            int numberOfRowsUpdated = 0;
            try
            {
                SetConnection();
                MySqlCommand comm = new MySqlCommand("select * from " + TableName, sql_con);
                MySqlDataAdapter dataAdapter = new MySqlDataAdapter(comm);
                MySqlCommandBuilder commandBuilder = new MySqlCommandBuilder(dataAdapter);
                dataAdapter.UpdateCommand = commandBuilder.GetUpdateCommand();
                sql_con.Open();
                numberOfRowsUpdated = dataAdapter.Update(dtb);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                numberOfRowsUpdated = -1;
            }
            finally
            {
                if (sql_con != null) sql_con.Close();
            }
            return numberOfRowsUpdated;
        }
    }
}
