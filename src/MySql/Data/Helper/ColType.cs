/*
 * Column type categories: text, date-time, integer, decimal and binary.
 */
using System;
using MySql.Data.MySqlClient;
using System.Windows.Forms;
namespace MySql.Data.Helper
{
    public enum ColType
    {
        Text,
        DateTime,
        Integer,
        Decimal,
        BLOB
    }
}
