/*
 * Declares the three example database kinds that a value of this enum can name.
 */
using System.Resources;
using System.Web;
using System.Web.UI;

namespace ZalroRio
{
    enum ExampleDatabaseType { SqlServer, OracleOleDb, MSAccess }
}
