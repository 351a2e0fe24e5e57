using System;
using System.Threading;
using Spring.Context.Support;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.wse;
using vs.com.dalbero.quabenex.telrerel.dci.ped.itf;

namespace Example
{
    /// <summary>
    /// Does the host's part: builds the Spring context from Example.exe.config, creates EntryPoint
    /// with the configuration, runs it, and stops it on a line (or the end) of standard input.
    /// </summary>
    public class Program : IDCILog
    {
        public static void Main()
        {
            var context = ContextRegistry.GetContext();
            var idcic = (IDCIConfiguration)context.GetObject("IDCIConfiguration");
            var ep = new EntryPoint(idcic, new Program());
            ep.ApplicationContext = context;
            ep.init();

            var stopper = new Thread(() =>
            {
                Console.In.ReadLine();
                ep.stop();
            });
            stopper.IsBackground = true;
            stopper.Start();

            ep.start();
        }

        public void log(DCILogLevel level, string msg)
        {
            Console.Out.WriteLine("{0}: {1}", level, msg);
        }
    }
}
