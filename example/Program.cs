// Stands in for the robot control system that loads the module: it hands the module a system
// control, prints what the module publishes, and runs until Enter.
using System;
using UniLib.Common;
using UniLib.DataDef;
using UniLib.Modules.GasSensorH2;

namespace Example
{
    class ConsoleSysCtrl : ISysCtrl
    {
        public void Stop()
        {
            Console.WriteLine("System stopped");
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            GasSensorH2Module module = new GasSensorH2Module() { SysCtrl = new ConsoleSysCtrl() };
            module.DataChanged += data =>
            {
                foreach (DataStruct item in data)
                {
                    Console.WriteLine($"{item.Name} {item.Value}");
                }
            };
            module.Init(args[0], "");
            module.Run();
            Console.ReadLine();
        }
    }
}
