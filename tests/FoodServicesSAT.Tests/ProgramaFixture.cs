/*
 * Starts the program once for the whole test collection. A child process runs Main here and clicks
 * Sair. This process then builds a live SatBrivaDorContext, a loopback HttpListener on a free port
 * that acts as the back-office, and a WebSocket client on /sat. A background thread parses each
 * posted form and queues it in Respostas, from which tests take answers in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SatBrivaDor;
using WebSocketSharp;
using Xunit;

namespace FoodServicesSAT.Tests
{
    [CollectionDefinition("Programa")]
    public class ProgramaCollection : ICollectionFixture<ProgramaFixture>
    {
    }

    /// <summary>
    /// The program as Program.Main joins it, once for all tests (it holds port 3000), with a local
    /// back-office that records each form it is posted and a WebSocket client on /sat.
    /// </summary>
    public class ProgramaFixture : IDisposable
    {
        private readonly HttpListener backOffice = new HttpListener();

        public ProgramaFixture()
        {
            // "Sair" ends the process: it runs in a process of its own (Main below), before this one takes port 3000.
            var sair = Process.Start(new ProcessStartInfo("mono", "\"" + Assembly.GetExecutingAssembly().Location + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.True(sair.WaitForExit(60000));
            SaidaDoSair = sair.StandardOutput.ReadToEnd();
            CodigoDoSair = sair.ExitCode;

            Contexto = new SatBrivaDorContext();

            var porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            UrlRetorno = "127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/retorno";
            porta.Stop();
            backOffice.Prefixes.Add("http://" + UrlRetorno + "/");
            backOffice.Start();
            new Thread(ReceberRespostas) { IsBackground = true }.Start();

            // Connects only after the context is built, so the /sat endpoint on port 3000 is there
            // to accept it.
            Cliente = new WebSocket("ws://127.0.0.1:3000/sat");
            Cliente.Connect();
        }

        internal SatBrivaDorContext Contexto { get; }
        public WebSocket Cliente { get; }
        public string UrlRetorno { get; }
        public string SaidaDoSair { get; }
        public int CodigoDoSair { get; }
        public BlockingCollection<NameValueCollection> Respostas { get; } = new BlockingCollection<NameValueCollection>();

        internal static Menu.MenuItemCollection Menu(SatBrivaDorContext contexto)
        {
            // Reads the context's private notifyIcon field by reflection and returns the items of
            // its ContextMenu.
            var icone = (NotifyIcon)typeof(SatBrivaDorContext).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(contexto);
            return icone.ContextMenu.MenuItems;
        }

        public static string LerLog()
        {
            // The file name is today's short date in the current culture with its slashes removed.
            return File.ReadAllText(@"c:\logsat\log-" + DateTime.Now.ToShortDateString().Replace("/", "") + ".txt");
        }

        public NameValueCollection ProximaResposta()
        {
            // Waits up to 30 s for the next recorded form and fails the test with this message if
            // none arrives.
            Assert.True(Respostas.TryTake(out var resposta, TimeSpan.FromSeconds(30)), "o back-office não recebeu nada");
            return resposta;
        }

        private void ReceberRespostas()
        {
            while (backOffice.IsListening)
            {
                var pedido = backOffice.GetContext();
                var formulario = new NameValueCollection();
                // Not HttpUtility: loading Mono's System.Web swaps the configuration system, and appSettings come back empty.
                foreach (var par in new StreamReader(pedido.Request.InputStream).ReadToEnd().Split('&'))
                {
                    // Each pair is split on '=' and both parts are unescaped, with '+' turned into
                    // a space, so "a=b+c%7C" records a as "b c|".
                    var campo = par.Split('=');
                    formulario.Add(Uri.UnescapeDataString(campo[0]), Uri.UnescapeDataString(campo[1].Replace('+', ' ')));
                }
                // The form is queued before the response is closed, so it can already be taken by
                // the time the sender's post completes.
                Respostas.Add(formulario);
                pedido.Response.Close();
            }
        }

        public void Dispose()
        {
            Cliente.Close();
            backOffice.Close();
        }

        /// <summary>
        /// Entry point of the child process that the constructor starts. Clicking Sair must end
        /// that process, so the marker below prints only if it did not.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Menu(new SatBrivaDorContext())[2].PerformClick();
            Console.Write("o programa continuou depois de Sair");
        }
    }
}
