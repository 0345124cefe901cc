using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using KNmHmdemBD.ServiceReference;
using NSubstitute;
using Xunit;

namespace KNmHmdemBD.Tests
{
    // Hosts the stand-in application server on a free loopback port and drives KNmHmdem as its COM
    // client does. The tests of one class run one at a time, so aborting the host touches no other.
    public class KNmHmdemTests : IDisposable
    {
        /// <summary>
        /// The text the tests expect at the end of the COMException message when a lost or
        /// timed-out call is not retried.
        /// </summary>
        private const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// GetField gives null if KNmHmdem has no private instance field com, and every GetValue or
        /// SetValue on it then throws NullReferenceException.
        /// </summary>
        private static readonly FieldInfo Channel = typeof(KNmHmdem).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly int port;
        /// <summary>
        /// Not readonly, because LoseConnection replaces the host.
        /// </summary>
        private ServiceHost host;

        public KNmHmdemTests()
        {
            // Binding port 0 lets the system pick a free loopback port; the listener is stopped so
            // that the ServiceHost can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            host = AppServer.AppServer.Start(port);
        }

        public void Dispose() => host.Abort();

        private KNmHmdem Connect(string user = "ana")
        {
            var server = new KNmHmdem();
            server.Set_Appserver("localhost", port.ToString());
            Assert.Equal(0, server.ProgramLogin(new object[] { user, "secreto" }, out _, out _));
            return server;
        }

        // Drops every open connection, as a lost network or a restarted server does.
        private void LoseConnection()
        {
            // Aborting ends every open session, so the new host starts with no user, company or
            // updated exits; the static record store keeps its records.
            host.Abort();
            host = AppServer.AppServer.Start(port);
        }

        [Fact]
        public void ProgramLogin_AcceptsRejectsAndNeedsAnArray()
        {
            var server = new KNmHmdem();
            server.Set_Appserver("localhost", port.ToString());
            Assert.Equal(1, server.ProgramLogin(new object[] { "ana", "" }, out _, out string error));
            Assert.Equal("Usuario o clave vacíos", error);
            // A bare string in place of an object array is expected to come back as a
            // COMException.
            Assert.Throws<COMException>(() => server.ProgramLogin("ana", out _, out _));
            Assert.Equal(0, server.ProgramLogin(new object[] { "ana", "secreto" }, out object data, out error));
            Assert.Equal(new object[] { "ana" }, data);
            Assert.Equal("", error);
        }

        [Fact]
        public void AppServer_AppliesAndServesRecords()
        {
            var server = Connect();
            server.AsignaEmpresa(new object[] { "E1" });
            object owner = null;
            object result = server.AS_ApplyUpdates("empleados", Encoding.UTF8.GetBytes("1;Ana\n2;Luis\n"), -1, out int errors, ref owner);
            Assert.Equal(DBNull.Value, result);
            Assert.Equal(0, errors);

            object parameters = DBNull.Value;
            var records = (byte[])server.AS_GetRecords("empleados", -1, out int count, 0, null, ref parameters, ref owner);
            Assert.Equal("1;Ana\n2;Luis", Encoding.UTF8.GetString(records));
            Assert.Equal(2, count);
            Assert.Equal("", parameters);
            Assert.Equal("1:", owner);
            parameters = "x";
            // Only "2;Luis" contains "Luis", so count is 1, and the "x" sent as parameters arrives
            // as a one-item array, which Describe turns into "1:x".
            server.AS_GetRecords("empleados", -1, out count, 0, "Luis", ref parameters, ref owner);
            Assert.Equal(1, count);
            Assert.Equal("1:x", owner);

            Assert.Contains("empleados", ((string)server.AS_GetProviderNames()).Split('\n'));
            Assert.Equal("E1/empleados", server.AS_GetParams("empleados", ref owner));
            Assert.Equal("2;Luis", Encoding.UTF8.GetString((byte[])server.AS_RowRequest("empleados", Encoding.UTF8.GetBytes("2;"), 0, ref owner)));
            server.AS_Execute("empleados", "DELETE", ref parameters, ref owner);
            Assert.Equal("empleados: DELETE", owner);
        }

        [Fact]
        public void AS_DataRequest_SendsDBNullAsOneEmptyStringAndLetsACastFailEscape()
        {
            var server = Connect();
            // Describe writes the item count, a colon and the items: two items give "2:a,b", and
            // DBNull, sent as one empty string, gives "1:".
            Assert.Equal("2:a,b", server.AS_DataRequest("empleados", new object[] { "a", "b" }));
            Assert.Equal("1:", server.AS_DataRequest("empleados", DBNull.Value));
            // A bare string is expected to escape as an InvalidCastException rather than a
            // COMException.
            Assert.Throws<InvalidCastException>(() => server.AS_DataRequest("empleados", "a"));
        }

        [Fact]
        public void Generic_SendsDBNullAsOneEmptyString()
        {
            var server = Connect();
            Assert.Equal(2, server.Generic(new object[] { "a", 1 }, out object data));
            Assert.Equal(new object[] { 1, "a" }, data);
            Assert.Equal(1, server.Generic(DBNull.Value, out data));
            Assert.Equal(new object[] { "" }, data);
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsTheServersDate()
        {
            Assert.InRange(Connect().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ProgramPaths_FollowTheUpdatedExitsAndTheCompany()
        {
            var server = Connect();
            server.AsignaEmpresa(new object[] { "E2" });
            server.ActualizarSalidas("NOM01");
            // Only NOM01 was passed to ActualizarSalidas, so it gets company, backslash, program,
            // space and params, and NOM02 gets an empty string.
            server.BuscarPathProgramaArreglo(new object[] { "NOM01", "NOM02" }, "p", "A", "ana", out object paths);
            Assert.Equal(new object[] { "E2\\NOM01 p", "" }, paths);
        }

        [Fact]
        public void GenerarRMT_ReturnsTheCount()
        {
            Assert.Equal(3, Connect().GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void EjecutarSQL_AnswersInTheSessionsCompany()
        {
            var server = Connect();
            server.AsignaEmpresa(new object[] { "E3" });
            Assert.Equal(0, server.EjecutarSQL(new object[] { "SELECT 1" }, out object rows, out string error));
            Assert.Equal(new object[] { "ana", "E3", "SELECT 1" }, rows);
            Assert.Equal("", error);
        }

        [Fact]
        public void ServerFault_ReachesTheCallerAsCOMExceptionWithItsText()
        {
            var server = Connect();
            // The fault's text is expected to become the COMException's Message unchanged.
            var e = Assert.Throws<COMException>(() => server.EjecutarSQL(new object[] { "" }, out _, out _));
            Assert.Equal("Sentencia vacía", e.Message);
            object parameters = null, owner = null;
            e = Assert.Throws<COMException>(() => server.AS_Execute("empleados", "", ref parameters, ref owner));
            Assert.Equal("CommandText vacío en empleados", e.Message);
        }

        [Fact]
        public void LostConnection_ReconnectsAndReplaysTheLogin()
        {
            var server = Connect("luis");
            object owner = null;
            // The record survives the restart because the store is static.
            server.AS_ApplyUpdates("cargos", Encoding.UTF8.GetBytes("1;Jefe\n"), -1, out _, ref owner);
            LoseConnection();
            object parameters = "";
            // This call is expected to reconnect and replay the login as luis; an empty
            // CommandText matches every record.
            server.AS_GetRecords("cargos", -1, out int count, 0, "", ref parameters, ref owner);
            Assert.Equal(1, count);
            Assert.Equal(0, server.EjecutarSQL(new object[] { "SELECT 1" }, out object rows, out _));
            // The new session never received AsignaEmpresa, so its company is still empty.
            Assert.Equal(new object[] { "luis", "", "SELECT 1" }, rows);
        }

        [Fact]
        public void LostConnection_IsReportedWithoutRetryByGenericAndAS_Execute()
        {
            var server = Connect();
            LoseConnection();
            // Generic is expected not to retry: the message ends with an exception type name
            // followed by the inactivity text.
            var e = Assert.Throws<COMException>(() => server.Generic(new object[] { "a" }, out _));
            Assert.EndsWith("Exception" + Inactividad, e.Message);

            server = Connect();
            LoseConnection();
            object parameters = null, owner = null;
            Assert.Throws<COMException>(() => server.AS_Execute("empleados", "DELETE", ref parameters, ref owner));
            Assert.Null(owner);
        }

        [Fact]
        public void LostConnection_WithARejectedLoginReplay_IsACOMException()
        {
            var server = new KNmHmdem();
            server.Set_Appserver("localhost", port.ToString());
            server.ProgramLogin(new object[] { "ana", "" }, out _, out _);
            LoseConnection();
            object parameters = "", owner = null;
            var e = Assert.Throws<COMException>(() => server.AS_GetRecords("cargos", -1, out _, 0, "", ref parameters, ref owner));
            Assert.Equal("Usuario o clave vacíos", e.Message);
        }

        [Fact]
        public void ReplyTimeout_OfAnUpdateOrAStatement_IsReportedWithoutResendingIt()
        {
            var server = Connect();
            var channel = (IKNmHmdemWCF)Channel.GetValue(server);
            // The update reaches the server and is applied, then its reply times out; so does the statement's.
            var slow = Substitute.For<IKNmHmdemWCF, IClientChannel>();
            object owner = null;
            slow.WhenForAnyArgs(c => c.AS_ApplyUpdates(null, null, 0, out _, ref owner)).Do(c =>
            {
                // Forwarding to the real channel stores the record before the TimeoutException is
                // thrown.
                channel.AS_ApplyUpdates((string)c[0], c[1], (int)c[2], out _, ref owner);
                throw new TimeoutException();
            });
            slow.WhenForAnyArgs(c => c.EjecutarSQL(null, out _, out _)).Do(c => throw new TimeoutException());
            // From here on, KNmHmdem's calls go through the substitute.
            Channel.SetValue(server, slow);

            var e = Assert.Throws<COMException>(() => server.AS_ApplyUpdates("ventas", Encoding.UTF8.GetBytes("1;x\n"), -1, out _, ref owner));
            Assert.Equal("System.TimeoutException" + Inactividad, e.Message);
            e = Assert.Throws<COMException>(() => server.EjecutarSQL(new object[] { "INSERT" }, out _, out _));
            // The two messages differ: the update's message joins the exception name and the text
            // directly, while EjecutarSQL's puts two spaces between them.
            Assert.Equal("System.TimeoutException  " + Inactividad, e.Message);
            object parameters = "";
            // A fresh session finds one ventas record, so the update that timed out was not
            // applied a second time.
            Connect().AS_GetRecords("ventas", -1, out int count, 0, "", ref parameters, ref owner);
            Assert.Equal(1, count);
        }

        [Fact]
        public void Dispose_ClosesAnOpenChannelAndAbortsAFaultedOne()
        {
            var server = Connect();
            server.Dispose();
            // After Dispose, a call is expected to fail with a COMException that names
            // ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => server.GenerarRMT(new object[] { "a" })).Message);

            // Mono's channels stay Opened after a lost connection, so a faulted channel is put in place.
            var faulted = Substitute.For<IKNmHmdemWCF, IClientChannel>();
            ((IClientChannel)faulted).State.Returns(CommunicationState.Faulted);
            Channel.SetValue(server, faulted);
            // Close throws on a channel in the Faulted state, so Dispose is expected to call Abort
            // on it instead.
            server.Dispose();
            ((IClientChannel)faulted).Received().Abort();
            ((IClientChannel)faulted).DidNotReceive().Close();
        }
    }
}
