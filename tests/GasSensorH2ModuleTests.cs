using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UniLib.Common;
using UniLib.DataDef;
using Xunit;

namespace UniLib.Modules.GasSensorH2.Tests
{
    /// <summary>
    /// Joins the module as the example does, against the sensor stand-in on a free loopback port.
    /// The tests share ErrorHandler and MtdInterface, so they stay in one class and run one at a time.
    /// </summary>
    public sealed class GasSensorH2ModuleTests : ISysCtrl, IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and its own
        /// Settings file.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Queues readings from the DataChanged handler whatever thread raises it, so Published can
        /// block until one arrives.
        /// </summary>
        readonly BlockingCollection<DataStruct> published = new BlockingCollection<DataStruct>();
        Process sensor;
        int port;
        /// <summary>
        /// Counts ISysCtrl.Stop calls, incremented atomically so that a call from any thread is
        /// counted.
        /// </summary>
        int stops;

        string Settings => Path.Combine(folder, "h2.xml");

        void ISysCtrl.Stop()
        {
            Interlocked.Increment(ref stops);
        }

        public void Dispose()
        {
            sensor?.Kill();
            Directory.Delete(folder, true);
        }

        void StartSensor(string concentration)
        {
            string program = Path.Combine(AppContext.BaseDirectory, "H2Sensor.dll");
            sensor = Process.Start(new ProcessStartInfo("dotnet", new[] { program, "0", "8240=2", "8241=2", concentration }) { RedirectStandardInput = true, RedirectStandardOutput = true });
            port = int.Parse(sensor.StandardOutput.ReadLine().Split(':').Last());
        }

        /// <summary>
        /// Changes a register of the stand-in and waits until it has taken the change.
        /// </summary>
        void SetRegister(string change)
        {
            sensor.StandardInput.WriteLine(change);
            string line;
            while ((line = sensor.StandardOutput.ReadLine()) != change)
            {
                Assert.NotNull(line);
            }
        }

        GasSensorH2Module Init(GasSensorH2Cfg cfg)
        {
            // The 100 ms interval brings readings well within Published's 10 s limit.
            cfg.ModbusCfg.port = port;
            cfg.ModbusCfg.interval = 100;
            mConfig.XmlWrite(Settings, cfg);
            return Init();
        }

        GasSensorH2Module Init()
        {
            GasSensorH2Module module = new GasSensorH2Module() { SysCtrl = this };
            module.DataChanged += data => data.ForEach(published.Add);
            Assert.True(module.Init(Settings, ""));
            return module;
        }

        /// <summary>
        /// Waits for the module to publish a reading of that value.
        /// </summary>
        DataStruct Published(double value)
        {
            // Throws OperationCanceledException when no such reading comes within 10 s.
            return published.GetConsumingEnumerable(new CancellationTokenSource(10000).Token).First(data => data.Value == value);
        }

        static bool H2OverMaxActive()
        {
            // Status is replaced as a whole on each update, so Any can enumerate the current list
            // without taking the lock.
            return ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == (uint)ModuleId.Out && x.Cfg.ErrorId == (uint)OutModuleErorr.H2OverMax);
        }

        [Fact]
        public void InitWritesDefaultSettingsThatTheNextInitReads()
        {
            StartSensor("24577=125");
            // No file exists at Settings yet, so this Init has to create it with defaults; the
            // next line reads that file.
            Assert.True(new GasSensorH2Module().Init(Settings, ""));
            string defaults = File.ReadAllText(Settings);
            // Each Replace matches an exact default element. If a default differs, that setting
            // stays unchanged and Published times out.
            File.WriteAllText(Settings, defaults.Replace("<H2>氢气浓度</H2>", "<H2>H2</H2>").Replace("<port>502</port>", $"<port>{port}</port>").Replace("<interval>5000</interval>", "<interval>100</interval>"));
            GasSensorH2Module module = Init();
            module.Run();
            // The register value 125 is published as 1.25.
            Assert.Equal("H2", Published(1.25).Name);
            Assert.Equal(1.25, module.GetData("H2").Value);
        }

        [Fact]
        public void PollingPublishesTheScaledConcentration()
        {
            StartSensor("24577=125");
            GasSensorH2Module module = Init(new GasSensorH2Cfg());
            module.Run();
            Assert.Equal("氢气浓度", Published(1.25).Name);
            GasSensorH2Value value = module.GetGasSensorH2Value();
            Assert.Equal("已连接", value.State);
            Assert.Equal(MeasurementUnit.ppm, value.Unit);
        }

        [Fact]
        public void GetDataAnswersOnlyTheConfiguredKeyAfterAReading()
        {
            StartSensor("24577=125");
            GasSensorH2Module module = Init(new GasSensorH2Cfg());
            // Before Run no reading has been taken, so GetData returns null.
            Assert.Null(module.GetData("氢气浓度"));
            module.Run();
            Published(1.25);
            Assert.Null(module.GetData("CO2"));
        }

        [Fact]
        public void ReadingAboveMaxRaisesTheErrorStopsAndAppliesTheSafetyMethod()
        {
            // MtdInterface is a process-wide singleton, so the current method is saved here and
            // restored in finally.
            MtdValues found = MtdInterface.GetInstance().CurMtd;
            string method = Path.Combine("Mtd", "H2Safety.xml");
            // Relative to the working directory, because LoadFromName reads Mtd/<name>.xml.
            Directory.CreateDirectory("Mtd");
            File.WriteAllText(method, "<MtdValues />");
            try
            {
                StartSensor("24577=100");
                // With Max = 1, the reading 100 gives 1.0, which is not above Max; 125 gives 1.25,
                // which is.
                GasSensorH2Module module = Init(new GasSensorH2Cfg() { IsError = true, Max = 1, MethodName = "H2Safety" });
                module.Run();
                Published(1);
                Assert.False(H2OverMaxActive());
                Assert.Equal(0, stops);

                SetRegister("24577=125");
                Published(1.25);
                Assert.True(H2OverMaxActive());
                // The assertions require exactly two Stop calls when the reading first rises above
                // Max, and none on the next reading that is still above it.
                Assert.Equal(2, stops);
                Assert.Equal("H2Safety", MtdInterface.GetInstance().CurMtd.Name);
                Published(1.25);
                Assert.Equal(2, stops);

                SetRegister("24577=80");
                Published(0.8);
                Assert.False(H2OverMaxActive());
            }
            finally
            {
                sensor?.Kill();
                // Clears the error in the shared ErrorHandler so later tests do not see it active.
                ErrorHandler.GetInstance().UpdateError((uint)ModuleId.Out, (uint)OutModuleErorr.H2OverMax, false);
                MtdInterface.GetInstance().Apply(found);
                File.Delete(method);
            }
        }

        [Fact]
        public void SetCfgRewritesTheSettingsFile()
        {
            GasSensorH2Module module = Init(new GasSensorH2Cfg());
            Assert.True(module.SetCfg("/dev/ttyAMA3"));
            Assert.True(module.SetCfg(false));
            GasSensorH2Module reloaded = Init();
            // A fresh module reading the same file sees both changes.
            Assert.Equal("/dev/ttyAMA3", reloaded.GetPortName());
            Assert.False(reloaded.GetEnable());
        }

        [Fact]
        public void DisabledModuleDoesNotPoll()
        {
            StartSensor("24577=125");
            Init(new GasSensorH2Cfg() { enable = false }).Run();
            // An enabled module polling every 100 ms would have published within this 1 s.
            Assert.False(published.TryTake(out _, 1000));
        }

        [Fact]
        public void DeviceErrorLeavesStateFalseAndTheLastReading()
        {
            StartSensor("24577=125");
            GasSensorH2Module module = Init(new GasSensorH2Cfg());
            module.Run();
            Published(1.25);
            // The stand-in answers exception 02 for an address it does not hold. After a failed
            // poll the module waits 30 s before it reports State false.
            module.gasSensorH2Equipment.gasSensorH2Cfg.ModbusCfg.startAddress = 0x6002;
            Assert.True(SpinWait.SpinUntil(() => !module.gasSensorH2Equipment.State, 40000));
            GasSensorH2Value value = module.GetGasSensorH2Value();
            Assert.Equal("断开", value.State);
            // The last good reading stays in place after the failure.
            Assert.Equal(1.25, value.H2);
        }
    }
}
