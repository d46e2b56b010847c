// Does the host agent's part: makes the module, hands it one task's parameters and prints the answer.
namespace dradaria.agent.module.glfm.example
{
    using System;
    using System.Collections;
    using dradaria.agent.framework;
    using dradaria.agent.framework.serverproxy;

    public static class Program
    {
        public static int Main(String[] args)
        {
            if (args.Length == 0 || (args[0] != "batch" && args[0] != "append"))
            {
                Console.WriteLine("usage: batch|append KEY=VALUE ...");
                return 1;
            }

            Hashtable table = new Hashtable();
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                if (eq > 0)
                {
                    table[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
                }
            }

            NBaseModule module = args[0] == "batch" ? new Batch() : new Append();
            DTOResponse res = module.Execute(new DTORequest(table));
            if (res.Data == null)
            {
                Console.WriteLine(res.TaskId + " " + res.Message);
                return 1;
            }

            foreach (T_Data data in res.Data)
            {
                foreach (T_Cooked cooked in data.Cooked)
                {
                    Console.WriteLine(cooked.ScanDetail + "=" + cooked.CookedData);
                }
            }

            // The host keeps the position the append scan wrote back and hands it to the next run.
            if (args[0] == "append")
            {
                Console.WriteLine(Keys.LAST_LINE_PROCESSED + "=" + table[Keys.LAST_LINE_PROCESSED]);
                Console.WriteLine(Keys.LOG_SIGNATURE + "=" + table[Keys.LOG_SIGNATURE]);
            }
            return 0;
        }
    }
}
