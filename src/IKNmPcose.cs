/*
 * COM-visible interface, fixed by its GUID, that KNmPcose implements alongside the Midas
 * application-server members. Array arguments are typed as object so COM clients can pass
 * variants, and the implementation casts them to object[] before forwarding them over WCF.
 */
using KactusDiscovery;
using System.Runtime.InteropServices;
using System;
namespace KNmPcoseBD
{
    [GuidAttribute("6A018A1A-6186-404D-B9EA-89B60058BC0F")]
    [ComVisibleAttribute(true)]
    public interface IKNmPcose
    {
        void Set_Appserver(string valueA, string valueB);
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
