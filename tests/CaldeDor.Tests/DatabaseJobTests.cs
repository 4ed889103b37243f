/*
 * Drives the database-backed SOAP methods of the running service and checks their effects with
 * direct SQL on its Consul and WebMail databases. Each test seeds its own fixed ids with replace
 * into, so reruns start from the same rows. Methods that check access get the user name with
 * Secret, and one test shows what each returns for an unknown name or a wrong secret.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CaldeDor.Tests
{
    public class DatabaseJobTests
    {
        const string User = "tester";
        const string Password = "sekret";
        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 password, 32 characters long. The service accepts it as
        /// User's secret while the users row holds the plain password.
        /// </summary>
        static readonly string Secret = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Password))).ToLowerInvariant();

        public DatabaseJobTests()
        {
            // xUnit builds a new instance for each test, so the user row is written again before
            // every test.
            Service.WebMail("replace into users(name, password) values(@n, @p)", "@n", User, "@p", Password);
        }

        [Fact]
        public void HW_greets()
        {
            Assert.Equal("Hello World KU", Service.Call("HW", "in_text", "KU").Value);
        }

        [Fact]
        public void FetchData_and_FetchData4_run_the_query_on_their_databases()
        {
            Service.Consul("replace into kus(id, status, add_info) values(501, '1', 'a'), (502, '2', 'b')");
            // FetchData queries the Consul database and FetchData4 the WebMail one, as the tables
            // each reads show.
            DataTable kus = Service.Tables(Service.Call("FetchData", "Query", "select id, status from kus where id in (501, 502) order by id")).Tables[0];
            Assert.Equal(new[] { "1", "2" }, kus.Rows.Cast<DataRow>().Select(r => r["status"].ToString()));

            DataTable users = Service.Tables(Service.Call("FetchData4", "Query", "select password from users where name = 'tester'")).Tables[0];
            Assert.Equal(Password, users.Rows[0]["password"]);
        }

        [Fact]
        public void FetchData3_runs_the_query_for_a_known_user()
        {
            DataTable t = Service.Tables(Service.Call("FetchData3", "Query", "select name from users where name = 'tester'", "str", User, "str1", Secret)).Tables[0];
            Assert.Equal(User, t.Rows[0]["name"]);
        }

        [Fact]
        public void Unknown_user_or_wrong_secret_is_refused()
        {
            DataTable mail = MailTable();
            Assert.Equal("Фойдаланувчиnobody топилмади!", Service.Call("WM_Sent", "dtb", mail, "name", "nobody", "secr", Secret).Value);
            Assert.Equal(User + " фойдаланувчисига рухсат ёпилган", Service.Call("WM_Sent", "dtb", mail, "name", User, "secr", "bad").Value);
            // WM_Get and FetchData3 refuse with a null result, which Service.Tables turns into
            // null, while WM_Sent returns a message.
            Assert.Null(Service.Tables(Service.Call("WM_Get", "str_id", "1", "name", "nobody", "secr", Secret)));
            Assert.Null(Service.Tables(Service.Call("WM_Get", "str_id", "1", "name", User, "secr", "bad")));
            Assert.Null(Service.Tables(Service.Call("FetchData3", "Query", "select 1", "str", "nobody", "str1", Secret)));
            Assert.Null(Service.Tables(Service.Call("FetchData3", "Query", "select 1", "str", User, "str1", "bad")));
        }

        [Fact]
        public void UpdateStatus_sets_p_status()
        {
            Service.Consul("replace into anketa_new(p_id, p_status) values(601, '0')");
            // UpdateStatus returns "1" and writes kod into p_status as text.
            Assert.Equal("1", Service.Call("UpdateStatus", "id", 601, "kod", 3).Value);
            Assert.Equal("3", Service.Consul("select p_status from anketa_new where p_id = 601"));
        }

        [Theory]
        [InlineData(9, "0", "9", "Принят консулом")]
        [InlineData(6, "0", "6", "причина")]
        [InlineData(8, "0", "8", "Удален консулом")]
        [InlineData(5, "-1", "1", "new")]
        public void UpdateVku_sets_status_and_info_by_kod(int kod, string result, string status, string info)
        {
            Service.Consul("replace into kus(id, status, add_info) values(701, '1', 'new')");
            Assert.Equal(result, Service.Call("UpdateVku", "id", "701", "kod", kod, "msg", "причина").Value);
            Assert.Equal(status, Service.Consul("select status from kus where id = 701"));
            Assert.Equal(info, Service.Consul("select add_info from kus where id = 701"));
        }

        [Fact]
        public void Mail_is_sent_fetched_and_marked()
        {
            DataTable mail = MailTable();
            mail.Rows.Add("A", "B", "first", "letter.txt", new DateTime(2026, 1, 2, 3, 4, 5), 3L, new byte[] { 1, 2, 3 });
            // This row has no bytes, so its b01 is null; the first row carries three bytes with
            // file_size 3.
            mail.Rows.Add("A", "B", "second", "TASDIQ", new DateTime(2026, 1, 2, 3, 4, 5), 0L, null);
            // Rows this test adds get ids above the current maximum, so they can be found without
            // knowing earlier runs.
            long before = Convert.ToInt64(Service.WebMail("select coalesce(max(id), 0) from Pochta"));

            Assert.Equal("0", Service.Call("WM_Sent", "dtb", mail, "name", User, "secr", Secret).Value);

            long first = Convert.ToInt64(Service.WebMail("select min(id) from Pochta where id > @b", "@b", before));
            string stored = (string)Service.WebMail("select filename from Pochta where id = @id", "@id", first);
            // The stored name is the base name, "==", 32 lowercase hex digits and the original
            // extension, and the bytes land under that name in dir/WebMail.
            Assert.Matches("^letter==[0-9a-f]{32}\\.txt$", stored);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Service.Folder("dir"), "WebMail", stored)));
            Assert.Equal("A|B|first|2026-01-02 03:04:05|3|0", Service.WebMail(
                "select concat_ws('|', Qaerdan, Qaerga, Subject, create_date, file_size, status) from Pochta where id = @id", "@id", first));

            // str_id takes comma-separated ids. The result is a table named data whose B01 is
            // DBNull for the row sent without bytes.
            DataTable got = Service.Tables(Service.Call("WM_Get", "str_id", first + "," + (first + 1), "name", User, "secr", Secret)).Tables[0];
            Assert.Equal("data", got.TableName);
            Assert.Equal(new byte[] { 1, 2, 3 }, got.Select("Id = " + first)[0]["B01"]);
            Assert.Equal(DBNull.Value, got.Select("Id = " + (first + 1))[0]["B01"]);

            Service.Call("WM_Update", "str_id", first + "," + (first + 1));
            // WM_Update moves both listed rows from status 0 to 1.
            Assert.Equal(2L, Convert.ToInt64(Service.WebMail("select count(*) from Pochta where id > @b and status = 1", "@b", before)));
        }

        /// <summary>
        /// Column layout of the mail table sent as dtb to WM_Sent.
        /// </summary>
        static DataTable MailTable()
        {
            DataTable t = new DataTable("mail");
            t.Columns.Add("from");
            t.Columns.Add("to");
            t.Columns.Add("Subject");
            t.Columns.Add("filename");
            t.Columns.Add("create_date", typeof(DateTime));
            t.Columns.Add("file_size", typeof(long));
            t.Columns.Add("b01", typeof(byte[]));
            return t;
        }
    }
}
