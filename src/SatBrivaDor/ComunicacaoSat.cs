/*
 * Forwards the result of a SAT operation to a callback address as a form POST, and provides a
 * small helper that performs such a POST with WebClient. Subclasses call enviarRespostaBrivaDor
 * after talking to the device. Any failure in the POST is logged and swallowed, so it never
 * reaches the caller.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace SatBrivaDor
{
    internal class ComunicacaoSat
    {
        private static readonly HttpClient client = new HttpClient();

        [DllImport("GERSAT.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EnviarDadosVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        [DllImport("GERSAT.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CancelarUltimaVenda(IntPtr numeroSessao, [MarshalAs(UnmanagedType.LPStr)] string codigoDeAtivacao, [MarshalAs(UnmanagedType.LPStr)] string chaveAcesso, [MarshalAs(UnmanagedType.LPStr)] string dadosVenda);

        protected static void enviarRespostaBrivaDor(string resposta, string numeroSessao, string vendaId, string cnpj, string empresaId, string urlRetorno, string chaveAcesso, string xmlEnvio, string operacao)
        {
            try
            {
                Log.Logar("ComunicacaoSat - enviarRespostaBrivaDor: " + numeroSessao + ", " + vendaId + ", " + cnpj + ", " + empresaId + ", " + chaveAcesso + ", " + xmlEnvio + ", " + operacao);

                urlRetorno = urlRetorno.Replace("\0", string.Empty);

                Http.Post("http://" + urlRetorno, new NameValueCollection()
                {
                    { "numeroSessao", numeroSessao },
                    { "vendaId", vendaId },
                    { "cnpj", cnpj },
                    { "empresaId", empresaId },
                    { "respostaSat", resposta },
                    { "chaveAcesso", chaveAcesso },
                    { "xmlEnvio", xmlEnvio },
                    { "operacao", operacao }
                });
            }
            catch (Exception e)
            {
                Console.Write(e);

                Log.Logar("ComunicacaoSat - enviarRespostaBrivaDor - ERRO Message: " + e.Message);
                Log.Logar("ComunicacaoSat - enviarRespostaBrivaDor - ERRO InnerException: " + e.InnerException);
                Log.Logar("ComunicacaoSat - enviarRespostaBrivaDor - ERRO StackTrace: " + e.StackTrace);
            }
        }
    }

    public static class Http
    {
        public static byte[] Post(string uri, NameValueCollection pairs)
        {
            byte[] response = null;
            // A new WebClient is created for each call and disposed after the upload. UploadValues
            // sends the pairs form-encoded and blocks until the server's reply bytes are returned.
            using (WebClient client = new WebClient())
            {
                response = client.UploadValues(uri, pairs);
            }

            return response;
        }
    }
}
