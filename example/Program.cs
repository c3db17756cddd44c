// Plays the calling program: creates KNmPcoseBD.KNmPcose as it would through COM and makes one
// pass over its calls, printing each result. Usage: Example <server> <port> <user> <password>
using System;
using System.Linq;

// Logs in with the user and password from the command line, and runs the other calls only when
// ProgramLogin returns 0. It then ensures a clientes table exists, inserts two rows through the
// provider calls and reads them back. Last, it records a salidas entry for the company set by
// AsignaEmpresa and reads that entry with SQL. Dispose runs whether or not the login worked.
var client = new KNmPcoseBD.KNmPcose();
client.Set_Appserver(args[0], args[1]);
object data, owner = null, parameters = DBNull.Value;
string error;
int count;
int result = client.ProgramLogin(new object[] { args[2], args[3] }, out data, out error);
Console.WriteLine($"ProgramLogin: {result} {Show(data)} {error}");
if (result == 0)
{
    Console.WriteLine($"BuscarFechaServidor: {client.BuscarFechaServidor()}");
    result = client.EjecutarSQL(new object[] { "create table if not exists clientes(codigo, nombre)" }, out data, out error);
    Console.WriteLine($"EjecutarSQL create table clientes: {result} {error}");
    data = client.AS_ApplyUpdates("clientes", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, 0, out count, ref owner);
    Console.WriteLine($"AS_ApplyUpdates: {count} errors {Show(data)}");
    // Count -1 sets no row limit, and the empty CommandText makes the server select the whole
    // table named by the provider.
    data = client.AS_GetRecords("clientes", -1, out count, 0, "", ref parameters, ref owner);
    Console.WriteLine($"AS_GetRecords: {count} rows {Show(data)}");
    Console.WriteLine($"AS_GetProviderNames: {client.AS_GetProviderNames()}");
    client.AsignaEmpresa(new object[] { "01" });
    client.ActualizarSalidas("NOMINA");
    result = client.EjecutarSQL(new object[] { "select * from salidas where programa = ?1", "NOMINA" }, out data, out error);
    Console.WriteLine($"AsignaEmpresa and ActualizarSalidas, salidas: {Show(data)}");
}
client.Dispose();

static string Show(object value)
{
    // Recurses into nested arrays, so rows print as { { 1, Ana }, { 2, Luis } } instead of as
    // array type names.
    return value is object[] items ? "{ " + string.Join(", ", items.Select(Show)) + " }" : Convert.ToString(value);
}
