/*
 * Checks that DsConnection turns its properties into a connection string and that
 * FromConnectionString reads such a string back, including the default port and a named instance.
 */
using ValraLin.SqlOrm;
using Xunit;

namespace ValraLin.SqlOrm.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectionStringRoundTripsThroughFromConnectionString()
        {
            var con = new DsConnection { Server = "db01", Port = 1500, Database = "Shop", UserName = "sa", Password = "pw", ConnectionTimeout = 30, ApplicationName = "App" };

            var text = con.ToString();

            Assert.Equal("Data Source=db01,1500;Initial Catalog=Shop;Integrated Security=False;Persist Security Info=False;User ID=sa;Password=pw;Connect Timeout=30;Application Name=App", text);
            var back = DsConnection.FromConnectionString(text);
            // The Data Source value "db01,1500" comes back split into Server "db01" and Port 1500.
            Assert.Equal(("db01", 1500, "Shop", "sa", "pw", 30, "App"), (back.Server, back.Port, back.Database, back.UserName, back.Password, back.ConnectionTimeout, back.ApplicationName));
        }

        [Fact]
        public void FromConnectionStringWithoutPortKeepsDefaultPort()
        {
            var con = DsConnection.FromConnectionString("Data Source=db01;Initial Catalog=Shop;Integrated Security=True");

            // With no port in Data Source, Port keeps 1433, and ToString writes that port out.
            Assert.Equal(("db01", 1433, true), (con.Server, con.Port, con.IntegratedSecurity));
            Assert.StartsWith("Data Source=db01,1433;Initial Catalog=Shop;Integrated Security=True;Persist Security Info=False;", con.ToString());
            // A server with a backslash instance name gets no port appended in ToString.
            Assert.StartsWith(@"Data Source=db01\SQLEXPRESS;Initial Catalog=Shop;", DsConnection.FromConnectionString(@"Data Source=db01\SQLEXPRESS;Initial Catalog=Shop").ToString());
        }
    }
}
