/*
 * Hands each WebSocket text message to Server.ProcessarDados. Any exception is written to the
 * console and logged as message, inner exception and stack trace, so it does not propagate out of
 * OnMessage.
 */
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SatBrivaDor
{
    class WebSocketSat : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                Server.ProcessarDados(e.Data);
            }
            catch (Exception ex)
            {
                Console.Write(ex);

                SatBrivaDor.Log.Logar("WebSocketSat - ERRO Message: " + ex.Message);
                SatBrivaDor.Log.Logar("WebSocketSat - ERRO InnerException: " + ex.InnerException);
                SatBrivaDor.Log.Logar("WebSocketSat - ERRO StackTrace: " + ex.StackTrace);
            }
        }
    }
}
