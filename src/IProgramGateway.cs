/*
 * Declares the COM-visible set of gateway operations outside Midas IAppServer, which KNmHmdem
 * implements by forwarding each call to the WCF service.
 */
using System.Runtime.InteropServices;

namespace KNmHmdemBD
{
    [ComVisible(true)]
    [Guid("D59FF13B-A888-463C-8CA3-3DD10C05D661")]
    public interface IProgramGateway
    {
        /// <summary>
        /// Must be called before the other members, since it creates the channel they all use.
        /// </summary>
        void Set_Appserver(string host, string port);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        System.DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
