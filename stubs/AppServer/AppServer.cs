// Stand-in for the application server, which is a large database-backed server that can't be had
// here. It serves IKNmHmdemWCF over net.tcp so that KNmHmdem's code runs, answering each call from
// its request and the session's state, and prints one line for each call it serves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using KNmHmdemBD.ServiceReference;

namespace AppServer
{
    // Mono's WCF sends a FaultException's own text only when exception details are included.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServer : IKNmHmdemWCF
    {
        // Records of each provider, one line of UTF-8 text a record, kept for the life of the process.
        private static readonly Dictionary<string, List<string>> store = new Dictionary<string, List<string>>();
        private string user;
        private string company = "";
        private readonly HashSet<string> salidas = new HashSet<string>();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("AppServer listening on port " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Start(int port)
        {
            var host = new ServiceHost(typeof(AppServer));
            host.AddServiceEndpoint(typeof(IKNmHmdemWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/IKNmHmdemWCF");
            host.Open();
            return host;
        }

        private void Serve(string operation, params object[] inputs)
        {
            Console.WriteLine(operation + " user=" + user + " " + string.Join(" ", inputs.Select(i => i is object[] a ? "[" + string.Join(",", a) + "]" : i)));
            if (operation != "ProgramLogin" && user == null)
                throw new FaultException("Debe ingresar al servidor antes de " + operation);
        }

        private static List<string> Records(string provider)
        {
            lock (store)
                return store.TryGetValue(provider, out var records) ? records.ToList() : new List<string>();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Serve("ProgramLogin", pDataIN[0]);
            pDataOUT = null;
            if (string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pStError = "Usuario o clave vacíos";
                return 1;
            }
            user = (string)pDataIN[0];
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Serve("AsignaEmpresa", pDataIN);
            company = (string)pDataIN[0];
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Serve("AS_ApplyUpdates", ProviderName);
            var lines = Encoding.UTF8.GetString((byte[])Delta).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            lock (store)
            {
                if (!store.ContainsKey(ProviderName)) store[ProviderName] = new List<string>();
                store[ProviderName].AddRange(lines);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Serve("AS_GetRecords", ProviderName, Count, CommandText, Params);
            // CommandText selects the records that contain it; OwnerData describes the Params received.
            var matching = Records(ProviderName).Where(r => r.Contains(CommandText));
            var records = (Count > 0 ? matching.Take(Count) : matching).ToList();
            RecsOut = records.Count;
            OwnerData = Describe(Params);
            return Encoding.UTF8.GetBytes(string.Join("\n", records));
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Serve("AS_DataRequest", ProviderName, Data);
            return Describe(Data);
        }

        private static string Describe(object[] values) => values.Length + ":" + string.Join(",", values);

        public object AS_GetProviderNames()
        {
            Serve("AS_GetProviderNames");
            lock (store)
                return string.Join("\n", store.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Serve("AS_GetParams", ProviderName);
            return company + "/" + ProviderName;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Serve("AS_RowRequest", ProviderName, RequestType);
            var key = Encoding.UTF8.GetString((byte[])Row);
            return Encoding.UTF8.GetBytes(string.Join("\n", Records(ProviderName).Where(r => r.StartsWith(key))));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Serve("AS_Execute", ProviderName, CommandText);
            if (string.IsNullOrEmpty(CommandText))
                throw new FaultException("CommandText vacío en " + ProviderName);
            OwnerData = ProviderName + ": " + CommandText;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Serve("Generic", pDataIN);
            pDataOUT = pDataIN.Reverse().ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Serve("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Serve("ActualizarSalidas", pStCodProg);
            salidas.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Serve("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            // Only programs whose exits were updated in this session have a path.
            pDataOUT = pArrPrograma.Select(p => salidas.Contains(p) ? (object)(company + "\\" + p + " " + pStParams) : "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Serve("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Serve("EjecutarSQL", pDataIN);
            var statement = pDataIN[0] as string;
            if (string.IsNullOrEmpty(statement))
                throw new FaultException("Sentencia vacía");
            pDataOUT = new object[] { user, company, statement };
            pStError = "";
            return 0;
        }
    }
}
