// Does the DCI host process's part: hands EntryPoint its configuration and log, starts it, and
// runs its calls from commands typed on standard input.
using System;
using System.Collections.Generic;
using System.Threading;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.galretro.dds.rabbitmq.client;

namespace example
{
    class Configuration : IDCIConfiguration
    {
        public object GlobalParamMap { get; set; }
    }

    class ConsoleLog : IDCILog
    {
        public void log(LOG_LEVEL level, string message)
        {
            Console.WriteLine("{0}: {1}", level, message);
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            // Defaults for broker address, account, password and encoding. Array.Copy overwrites
            // them in that order from the arguments and ignores any past the fourth, so two
            // arguments replace the address and account and keep the password "guest" and the
            // encoding "utf-8".
            string[] values = { "amqp://localhost:5672/", "guest", "guest", "utf-8" };
            Array.Copy(args, values, Math.Min(args.Length, values.Length));
            var settings = new Dictionary<string, object>
            {
                { "rabbitmq.server.address", values[0] },
                { "rabbitmq.server.account", values[1] },
                { "rabbitmq.server.password", values[2] },
                { "rabbitmq.message.default.encoding", values[3] },
            };
            var app = new EntryPoint(new Configuration { GlobalParamMap = settings }, new ConsoleLog());
            app.init();
            // start runs on its own thread so the command loop below can read input alongside it.
            // stop and Join bring that thread to an end.
            var host = new Thread(() => app.start());
            host.Start();

            string line;
            // The loop ends on an empty line, and also at end of input, when ReadLine returns
            // null.
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                // The count of 4 keeps spaces inside the text. "publish exg1 RK a b" splits into
                // publish, exg1, RK and "a b".
                string[] words = line.Split(' ', 4);
                try
                {
                    if (words[0] == "publish" && words.Length == 4)
                        app.BasicPublishString(words[1], words[2], words[3]);
                    else if (words[0] == "get" && words.Length == 2)
                        Console.WriteLine(app.BasicGetString(words[1]) ?? "(nothing)");
                    else if (words[0] == "listen" && words.Length == 2)
                    {
                        string queue = words[1];
                        // The callback captures queue, so each line it prints names its queue. A
                        // null tag means no subscription was made.
                        string tag = app.BasicGetStringAsync(queue, null, text => Console.WriteLine("{0}: {1}", queue, text));
                        Console.WriteLine(tag ?? "(no subscription)");
                    }
                    else
                        Console.WriteLine("commands: publish EXCHANGE ROUTINGKEY TEXT | get QUEUE | listen QUEUE");
                }
                catch (Exception e)
                {
                    // A failing command prints its message and the loop goes on reading.
                    Console.WriteLine(e.Message);
                }
            }

            // stop comes first so that the start thread can return and Join does not wait forever.
            app.stop();
            host.Join();
            // Ends the process at once, whatever threads the client library still runs.
            Environment.Exit(0);
        }
    }
}
