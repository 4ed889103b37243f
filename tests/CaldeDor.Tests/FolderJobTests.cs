/*
 * Tests the service methods that move files through the folders named in its INI file, reaching
 * them through Service.Folder and checking both the returned tables and what is left on disk.
 * Inputs are built with WriteTable and VkuUpload. Each test uses its own name or kod prefix (a
 * fresh GUID, 9101, 9102, E77) so files from different tests don't mix. KU with tname VKU also
 * updates kus rows in the Consul database.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace CaldeDor.Tests
{
    public class FolderJobTests
    {
        [Fact]
        public void KU_saves_the_upload()
        {
            // The GUID's "N" form is 32 hex digits with no dashes, so exactly one saved file can
            // match tname-*.xml.
            string tname = "T" + Guid.NewGuid().ToString("N");
            Assert.Equal("0", Service.Call("KU", "str", "данные", "tname", tname).Value);
            string saved = Assert.Single(Directory.GetFiles(Service.Folder("dir"), tname + "-*.xml"));
            Assert.Equal("данные", File.ReadAllText(saved));
        }

        [Fact]
        public void KU_VKU_upload_updates_the_kus_rows_it_names()
        {
            Service.Consul("replace into kus(id, status, add_info) values(801, '1', ''), (802, '1', ''), (803, '1', '')");

            // Each id in the upload that exists in kus gets status 7 and a fixed add_info text;
            // 803 is not named, so it keeps status 1.
            Assert.Equal("0", Service.Call("KU", "str", VkuUpload(801, 802), "tname", "VKU").Value);
            Assert.Equal("7|Успешно принят на временный консульский учет!", Service.Consul("select concat_ws('|', status, add_info) from kus where id = 801"));
            Assert.Equal("7", Service.Consul("select status from kus where id = 802"));
            Assert.Equal("1", Service.Consul("select status from kus where id = 803"));
        }

        [Fact]
        public void KU_VKU_uploads_at_the_same_time_all_update_their_rows()
        {
            Service.Consul("replace into kus(id, status, add_info) values(811, '1', '')");
            // Ids 811 to 910; only 811 is seeded, so the rest name no kus row.
            string upload = VkuUpload(Enumerable.Range(811, 100).ToArray());

            // LongRunning gives each of the eight calls its own thread, so they reach the service
            // together instead of waiting for pool threads. Every call must still return "0".
            Task<string>[] calls = Enumerable.Range(0, 8).Select(i => Task.Factory.StartNew(
                () => Service.Call("KU", "str", upload, "tname", "VKU").Value, TaskCreationOptions.LongRunning)).ToArray();
            Assert.All(calls, call => Assert.Equal("0", call.Result));
            Assert.Equal("7", Service.Consul("select status from kus where id = 811"));
        }

        /// <summary>A VKU upload as clients send it: the XML of a DataSet naming kus ids, gzipped, in base64.</summary>
        static string VkuUpload(params int[] ids)
        {
            DataTable t = new DataTable("VKU");
            t.Columns.Add("id", typeof(int));
            foreach (int id in ids) t.Rows.Add(id);
            DataSet ds = new DataSet();
            ds.Tables.Add(t);
            MemoryStream gz = new MemoryStream();
            // The GZipStream is disposed before gz.ToArray so the gzip trailer gets written;
            // ToArray still works on the closed MemoryStream.
            using (GZipStream zip = new GZipStream(gz, CompressionMode.Compress))
            {
                byte[] xml = Encoding.UTF8.GetBytes(ds.GetXml());
                zip.Write(xml, 0, xml.Length);
            }
            return Convert.ToBase64String(gz.ToArray());
        }

        [Fact]
        public void Version_sends_the_files_whose_version_differs()
        {
            // Uses the MySql.Data assembly because it is a real file with a product version, and
            // copies it into dir/UpDate under its own name.
            string source = typeof(MySqlConnection).Assembly.Location;
            string version = FileVersionInfo.GetVersionInfo(source).ProductVersion;
            File.Copy(source, Path.Combine(Directory.CreateDirectory(Path.Combine(Service.Folder("dir"), "UpDate")).FullName, "MySql.Data.dll"), true);
            DataTable t = new DataTable("DIC");
            t.Columns.Add("FileName");
            t.Columns.Add("FileVersion");
            t.Columns.Add("FileNewVersion");
            t.Columns.Add("File", typeof(byte[]));
            // Row 1 sends an older version, so it gets FileNewVersion and the bytes. Row 2 sends
            // the same version, and missing.dll has no file in UpDate, so both come back DBNull.
            t.Rows.Add("MySql.Data.dll", "1.0");
            t.Rows.Add("MySql.Data.dll", version);
            t.Rows.Add("missing.dll", "1.0");

            DataTable result = Service.Tables(Service.Call("Version", "DT", t)).Tables[0];
            Assert.Equal(version, result.Rows[0]["FileNewVersion"]);
            Assert.Equal(File.ReadAllBytes(source), result.Rows[0]["File"]);
            foreach (DataRow unchanged in result.Rows.Cast<DataRow>().Skip(1))
            {
                Assert.Equal(DBNull.Value, unchanged["FileNewVersion"]);
                Assert.Equal(DBNull.Value, unchanged["File"]);
            }
        }

        [Fact]
        public void LastWrite_sends_the_files_written_since()
        {
            string update = Directory.CreateDirectory(Path.Combine(Service.Folder("dir"), "UpDate")).FullName;
            File.WriteAllText(Path.Combine(update, "new.txt"), "new");
            File.WriteAllText(Path.Combine(update, "old.txt"), "old");
            DataTable t = new DataTable("DIC");
            t.Columns.Add("FileName");
            t.Columns.Add("FileLastWrite", typeof(DateTime));
            // The server's new.txt was written after 2000, so it is sent. Old.txt is not newer
            // than a date a day ahead, so it is left out, leaving one row in table DIC1.
            t.Rows.Add("new.txt", new DateTime(2000, 1, 1));
            t.Rows.Add("old.txt", DateTime.Now.AddDays(1));

            DataTable result = Service.Tables(Service.Call("LastWrite", "DT1", t)).Tables["DIC1"];
            DataRow row = Assert.Single(result.Rows.Cast<DataRow>());
            Assert.Equal("new.txt", row["FileName"]);
            Assert.Equal(Encoding.UTF8.GetBytes("new"), row["File"]);
        }

        [Fact]
        public void FetchData2_returns_and_deletes_the_files_of_a_kod()
        {
            string potv = Service.Folder("potv");
            // Both files share the prefix 9101-. FetchData2 merges their rows 1, 2 and 3 into one
            // table and deletes the files, so a second call returns null.
            WriteTable(Path.Combine(potv, "9101-a.xml"), "potv", 1, 2);
            WriteTable(Path.Combine(potv, "9101-b.xml"), "potv", 3);

            DataTable result = Service.Tables(Service.Call("FetchData2", "kod", 9101)).Tables[0];
            Assert.Equal(new[] { 1, 2, 3 }, result.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["id"])).OrderBy(i => i));
            Assert.Empty(Directory.GetFiles(potv, "9101-*"));
            Assert.Null(Service.Tables(Service.Call("FetchData2", "kod", 9101)));
        }

        [Fact]
        public void FetchData5_archives_returns_and_deletes_the_files_of_a_kod()
        {
            string annul = Service.Folder("annul");
            string arxive = Path.Combine(annul, "Arxive");
            Directory.CreateDirectory(arxive);
            // Removes archives from earlier runs, then seeds ten older ones. The count staying at
            // ten after the call shows that an older archive was removed to make room for the new
            // one.
            foreach (string old in Directory.GetFiles(arxive, "9102-*")) File.Delete(old);
            for (int i = 0; i < 10; i++) File.WriteAllText(Path.Combine(arxive, "9102-old" + i + ".zip"), "");
            WriteTable(Path.Combine(annul, "9102-a.xml"), "black", 1);
            WriteTable(Path.Combine(annul, "9102-b.xml"), "black", 2);

            DataTable result = Service.Tables(Service.Call("FetchData5", "kod", 9102)).Tables[0];
            Assert.Equal(2, result.Rows.Count);
            Assert.Empty(Directory.GetFiles(annul, "9102-*"));
            string[] archives = Directory.GetFiles(arxive, "9102-*.zip");
            Assert.Equal(10, archives.Length);
            string zip = Assert.Single(archives, a => !Path.GetFileName(a).StartsWith("9102-old"));
            // The new archive is named 9102- plus 32 uppercase hex digits and holds both xml
            // files.
            Assert.Matches("9102-[0-9A-F]{32}\\.zip$", zip);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "9102-a.xml", "9102-b.xml" }, archive.Entries.Select(e => e.Name).OrderBy(n => n));

            Assert.Null(Service.Tables(Service.Call("FetchData5", "kod", 9102)));
        }

        [Fact]
        public void GetErrAndPotv_returns_and_archives_the_errors_and_confirmations()
        {
            // Err files match E77 followed by a dot, and potv files match E77-. Both folders are
            // emptied, and copies land in arx/errors and arx/potv_lich with Err and Potv in their
            // names.
            WriteTable(Path.Combine(Service.Folder("err"), "E77.001.xml"), "Err", 1, 2);
            WriteTable(Path.Combine(Service.Folder("potv"), "E77-1.xml"), "potv", 3);

            DataSet result = Service.Tables(Service.Call("GetErrAndPotv", "ekod", "E77"));
            Assert.Equal(2, result.Tables["Err"].Rows.Count);
            Assert.Equal(3, Convert.ToInt32(result.Tables[1].Rows[0]["id"]));
            Assert.Empty(Directory.GetFiles(Service.Folder("err"), "E77*"));
            Assert.Empty(Directory.GetFiles(Service.Folder("potv"), "E77*"));
            string arx = Service.Folder("arx");
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(arx, "errors"), "E77-Err-*.xml"));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(arx, "potv_lich"), "E77-Potv-*.xml"));
        }

        /// <summary>A DataTable XML file with its schema, as the service reads them.</summary>
        static void WriteTable(string path, string name, params int[] ids)
        {
            DataTable t = new DataTable(name);
            t.Columns.Add("id", typeof(int));
            foreach (int id in ids) t.Rows.Add(id);
            t.WriteXml(path, XmlWriteMode.WriteSchema);
        }
    }
}
