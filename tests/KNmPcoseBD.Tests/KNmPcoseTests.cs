/*
 * Starts an in-process app server on a free loopback port with user ana and password secreto,
 * shares it across tests, and drives KNmPcose through Set_Appserver and ProgramLogin before each
 * call. The tests pin how results reach the caller: SQL rows arrive as nested object[] with SQLite
 * integers as long, and DBNull is mapped on the way in and out. Server faults and client-side
 * exceptions surface as COMException, whose message holds the exception type name and its text.
 * Tests that need a short idle timeout or a port with nothing listening start their own server.
 * All tests use the one in-memory database, so each creates differently named tables.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using KNmPcoseBD;
using Xunit;

// Each test drives KNmPcose as the calling program does, against the stand-in app server.
public class KNmPcoseTests
{
    /// <summary>
    /// Static, so it is built once and serves every test that uses it, with a 600-second idle
    /// timeout; the instance fields below only receive out and ref values.
    /// </summary>
    static AppServer.Server server = Start(600);
    object data, owner;
    string error;
    int count;

    static AppServer.Server Start(int idleSeconds)
    {
        // Port 0 lets the system pick a free port, which Port reports once Start has run.
        var started = new AppServer.Server(0, "ana", "secreto", idleSeconds);
        started.Start();
        return started;
    }

    /// <summary>
    /// With login true, a login that does not return 0 fails the calling test here rather than in a
    /// later call.
    /// </summary>
    static KNmPcose Connect(AppServer.Server to, bool login = true)
    {
        var client = new KNmPcose();
        client.Set_Appserver("localhost", to.Port.ToString());
        object data_out;
        string text;
        if (login)
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "secreto" }, out data_out, out text));
        return client;
    }

    [Fact]
    public void ConnectAndLogIn()
    {
        Assert.Equal(0, Connect(server, false).ProgramLogin(new object[] { "ana", "secreto" }, out data, out error));
        // The server answers a good login with the user name as the only element of pDataOUT.
        Assert.Equal(new object[] { "ana" }, data);
    }

    [Fact]
    public void ServerDate()
    {
        // Client and server share one clock, so a minute either way is ample slack.
        Assert.InRange(Connect(server).BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void Generic()
    {
        // Generic echoes its input and returns its length: { 7, "x" } gives 2.
        Assert.Equal(2, Connect(server).Generic(new object[] { 7, "x" }, out data));
        Assert.Equal(new object[] { 7, "x" }, data);
    }

    [Fact]
    public void EjecutarSQL()
    {
        var client = Connect(server);
        Assert.Equal(0, client.EjecutarSQL(new object[] { "select ?1 + ?2", 2, 3 }, out data, out error));
        // 2 + 3 comes back as one row holding 5L, because SQLite hands integers back as long.
        Assert.Equal(new object[] { new object[] { 5L } }, data);
        // The misspelled keyword gives code 1, with SQLite's message in error.
        Assert.Equal(1, client.EjecutarSQL(new object[] { "selec 1" }, out data, out error));
        Assert.Contains("syntax error", error);
    }

    [Fact]
    public void AsignaEmpresaAndActualizarSalidas()
    {
        var client = Connect(server);
        client.AsignaEmpresa(new object[] { "07" });
        client.ActualizarSalidas("SALIDA1");
        client.EjecutarSQL(new object[] { "select usuario, empresa from salidas where programa = ?1", "SALIDA1" }, out data, out error);
        // The salidas row takes the logged-in user and the company from AsignaEmpresa; filtering
        // on SALIDA1 keeps rows written by other tests out.
        Assert.Equal(new object[] { new object[] { "ana", "07" } }, data);
    }

    [Fact]
    public void BuscarPathProgramaArreglo()
    {
        var client = Connect(server);
        client.EjecutarSQL(new object[] { "insert into programas values (?1, ?2)", "P1", "/opt/p1" }, out data, out error);
        client.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "", "U", "ana", out data);
        // P2 has no programas row, so its path is "".
        Assert.Equal(new object[] { "/opt/p1", "" }, data);
    }

    [Fact]
    public void GenerarRMT()
    {
        Assert.Equal(3, Connect(server).GenerarRMT(new object[] { 1, 2, 3 }));
    }

    [Fact]
    public void ProviderReads()
    {
        var client = Connect(server);
        client.EjecutarSQL(new object[] { "create table lecturas(id, nombre)" }, out data, out error);
        client.EjecutarSQL(new object[] { "insert into lecturas values (1, 'a'), (2, 'b')" }, out data, out error);
        Assert.Contains("lecturas", ((string)client.AS_GetProviderNames()).Split(','));
        Assert.Equal(new object[] { "id", "nombre" }, client.AS_GetParams("lecturas", ref owner));
        object parameters = new object[0];
        // Count 1 stops the read after the first row, so RecsOut is 1 even though the table holds
        // two.
        Assert.Equal(new object[] { new object[] { 1L, "a" } }, client.AS_GetRecords("lecturas", 1, out count, 0, null, ref parameters, ref owner));
        Assert.Equal(1, count);
        // AS_RowRequest matches Row against the table's first column, id, so 2 selects { 2, "b" }.
        Assert.Equal(new object[] { 2L, "b" }, client.AS_RowRequest("lecturas", 2, 0, ref owner));
        Assert.Equal(new object[] { "z" }, client.AS_DataRequest("lecturas", new object[] { "z" }));
    }

    [Fact]
    public void ProviderWrites()
    {
        var client = Connect(server);
        client.EjecutarSQL(new object[] { "create table escrituras(id unique, nombre)" }, out data, out error);
        var rows = new object[] { new object[] { 1, "a" }, new object[] { 2, "b" } };
        // With no failed rows the server returns null, which the caller receives as DBNull.Value.
        Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("escrituras", rows, 0, out count, ref owner));
        Assert.Equal(0, count);
        // Inserting id 1 again breaks the unique constraint, giving one error entry.
        Assert.Single((object[])client.AS_ApplyUpdates("escrituras", new object[] { rows[0] }, 0, out count, ref owner));
        object parameters = new object[] { "c", 2 };
        client.AS_Execute("escrituras", "update escrituras set nombre = ?1 where id = ?2", ref parameters, ref owner);
        client.EjecutarSQL(new object[] { "select nombre from escrituras order by id" }, out data, out error);
        Assert.Equal(new object[] { new object[] { "a" }, new object[] { "c" } }, data);
        // A missing table makes the server raise a fault, which reaches the caller as
        // COMException.
        Assert.Throws<COMException>(() => client.AS_Execute("escrituras", "update nada set x = 1", ref parameters, ref owner));
    }

    [Fact]
    public void DisposeClosesTheChannel()
    {
        var client = Connect(server);
        client.Dispose();
        // After Dispose, calls throw COMException whose message names ObjectDisposedException.
        Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => client.GenerarRMT(new object[0])).Message);
    }

    [Fact]
    public void LoginRules()
    {
        var client = Connect(server, false);
        Assert.Equal(1, client.ProgramLogin(new object[] { "ana", "otra" }, out data, out error));
        Assert.Equal("Usuario o clave incorrectos", error);
        // Starting and then stopping a server yields a port with nothing listening.
        var closed = Start(600);
        closed.Stop();
        client.Set_Appserver("localhost", closed.Port.ToString());
        // Against that port ProgramLogin still returns 0, but data is 0 and error holds the
        // failure text.
        Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "secreto" }, out data, out error));
        Assert.Equal(0, data);
        Assert.NotEmpty(error);
        // A KNmPcose that never had Set_Appserver throws, wrapped as COMException, on its first
        // call.
        Assert.StartsWith("System.NullReferenceException", Assert.Throws<COMException>(() => new KNmPcose().GenerarRMT(new object[0])).Message);
    }

    [Fact]
    public void ServerFaultIsItsTextAlone()
    {
        var client = Connect(server, false);
        // A server fault reaches the caller with only its text, with no exception type name in
        // front.
        Assert.Equal("Debe ingresar con ProgramLogin antes de usar el servidor", Assert.Throws<COMException>(() => client.Generic(new object[0], out data)).Message);
    }

    [Fact]
    public void DBNullHandling()
    {
        var client = Connect(server);
        // DBNull.Value as pDataIN arrives at the server as { "" }, so Generic returns 1.
        Assert.Equal(1, client.Generic(DBNull.Value, out data));
        Assert.Equal(new object[] { "" }, data);
        Assert.Equal(new object[] { "" }, client.AS_DataRequest("x", DBNull.Value));
        object parameters = DBNull.Value;
        // DBNull parameters bind "" to ?1 and come back as "".
        Assert.Equal(new object[] { new object[] { "" } }, client.AS_GetRecords("x", -1, out count, 0, "select ?1", ref parameters, ref owner));
        Assert.Equal("", parameters);
        parameters = 5;
        // A single value 5 is bound to ?1, read back as 5L, and the ref argument again becomes "".
        Assert.Equal(new object[] { new object[] { 5L } }, client.AS_GetRecords("x", -1, out count, 0, "select ?1", ref parameters, ref owner));
        Assert.Equal("", parameters);
    }

    [Fact]
    public void Casts()
    {
        var client = Connect(server);
        // AS_DataRequest lets InvalidCastException through as it is, while the next two calls wrap
        // it in COMException.
        Assert.Throws<InvalidCastException>(() => client.AS_DataRequest("x", "no"));
        Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => client.BuscarPathProgramaArreglo("no", "", "", "", out data)).Message);
        Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => client.GenerarRMT("no")).Message);
    }

    [Fact]
    public void ReconnectAfterIdleDrop()
    {
        // A one-second idle timeout makes the server drop the connection during each two-second
        // sleep.
        var idle = Start(1);
        var client = Connect(idle);
        Thread.Sleep(2000);
        // The first two calls after an idle drop still succeed.
        Assert.IsType<string>(client.AS_GetProviderNames());
        Thread.Sleep(2000);
        Assert.Equal(0, client.EjecutarSQL(new object[] { "select 1" }, out data, out error));
        Thread.Sleep(2000);
        // After the third gap the calls fail instead; Generic's message puts the text right after
        // the type name, while BuscarFechaServidor's has two spaces between them.
        Assert.Matches(@"^System\.\S+ExceptionEl tiempo de inactividad", Assert.Throws<COMException>(() => client.Generic(new object[0], out data)).Message);
        Assert.Matches(@"^System\.\S+Exception  El tiempo de inactividad", Assert.Throws<COMException>(() => client.BuscarFechaServidor()).Message);
        client.Dispose();
        idle.Stop();
    }

    // A timeout can come after the server already ran the call, so running it again would repeat it.
    [Fact]
    public void TimeoutIsNotRetried()
    {
        var client = Connect(server);
        client.EjecutarSQL(new object[] { "create table cuenta(x)" }, out data, out error);
        // The recursive query fills cuenta with the numbers 1 to 600.
        client.EjecutarSQL(new object[] { "insert into cuenta with recursive c(x) as (select 1 union all select x + 1 from c where x < 600) select x from c" }, out data, out error);
        client.EjecutarSQL(new object[] { "create table lentas(id)" }, out data, out error);
        // Each insert into lentas makes the trigger count a threefold cross join, 600 × 600 × 600
        // = 216,000,000 rows, which takes far longer than 100 ms.
        client.EjecutarSQL(new object[] { "create trigger lenta after insert on lentas begin select count(*) from cuenta a, cuenta b, cuenta c; end" }, out data, out error);
        // Reaches the private channel field com by reflection and cuts its OperationTimeout to 100
        // ms; it runs again before the second slow call so it sets whatever channel com holds at
        // that point.
        Action hurry = () => ((IContextChannel)typeof(KNmPcose).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client)).OperationTimeout = TimeSpan.FromMilliseconds(100);
        hurry();
        Assert.StartsWith("System.TimeoutException  El tiempo", Assert.Throws<COMException>(() => client.EjecutarSQL(new object[] { "insert into lentas values (1)" }, out data, out error)).Message);
        client.EjecutarSQL(new object[] { "select count(*) from lentas" }, out data, out error);
        // The timed-out insert still ran once on the server, and the count of 1 shows it was not
        // sent again.
        Assert.Equal(new object[] { new object[] { 1L } }, data);
        hurry();
        Assert.StartsWith("System.TimeoutExceptionEl tiempo", Assert.Throws<COMException>(() => client.AS_ApplyUpdates("lentas", new object[] { new object[] { 2 } }, 0, out count, ref owner)).Message);
        client.EjecutarSQL(new object[] { "select count(*) from lentas" }, out data, out error);
        // The timed-out AS_ApplyUpdates likewise inserted its row exactly once, bringing the count
        // to 2.
        Assert.Equal(new object[] { new object[] { 2L } }, data);
    }
}
