/*
 * Runs as a Windows service, or from the command line with the argument Console, that keeps the
 * clock in line by asking up to ten configured time servers in turn through NTPClient. The
 * constructor reads the interval and server names from Config.xml into fields and arms a
 * System.Timers.Timer. OnStart then launches a one-off background thread for an immediate sync.
 * Both that thread and every timer tick end in RunUpdateTime, which walks the server fields in
 * order and writes to the Application event log only when every attempt throws. The other service
 * callbacks only defer to ServiceBase.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using System.Threading;


namespace TimeSync
{
    class WindowsService : ServiceBase
    {
        /// <summary>
        /// Server names for slots 1 to 10. Each stays null when its TimeServerN key reads back as
        /// the notexist marker, and RunUpdateTime tries them in numeric order.
        /// </summary>
        private string TimeServer1;
        private string TimeServer2;
        private string TimeServer3;
        private string TimeServer4;
        private string TimeServer5;

        private string TimeServer6;

        private string TimeServer7;

        private string TimeServer8;

        private string TimeServer9;

        private string TimeServer10;
        /// <summary>
        /// Repeating sync timer. Its Elapsed event is raised on a thread-pool thread, so a tick can
        /// run RunUpdateTime while the startup thread or an earlier tick is still working.
        /// </summary>
        System.Timers.Timer tmrUpdateTime;
        MyConfig config;


        public WindowsService()
        {
            tmrUpdateTime = new System.Timers.Timer();
            // Every config.Get below compares its result against the string notexist, which is how
            // this class tells a missing key from a real value.
            config = new MyConfig("Config.xml");
            this.ServiceName = "TimeSync Services";
            this.EventLog.Source = "TimeSync Services";
            this.EventLog.Log = "Application";
            // 指示服务可处理电源事件
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;



            // Registers the source under the Application log on first run, so the WriteEntry in
            // RunUpdateTime has a source to write under. Creating a source needs administrative
            // rights, which the LocalSystem account chosen by the installer has.
            if (!System.Diagnostics.EventLog.SourceExists(this.EventLog.Source))
            {
                System.Diagnostics.EventLog.CreateEventSource(this.EventLog.Source, this.EventLog.Log);
            }
            // The handler is attached before Enabled is set, so no tick can fire without it.
            tmrUpdateTime.Elapsed += new ElapsedEventHandler(this.tmrUpdateTime_Elapsed);
            string time = config.Get("Time");
            if (time != "notexist")
            {
                // Time is in minutes: a value of 5 gives 60000 * 5 = 300000 ms. ulong.Parse throws
                // on text that is not a non-negative integer, and a value of 0 makes the Interval
                // setter throw, so either fails construction. With no Time key the timer stays
                // disabled and only the startup sync from OnStart runs.
                tmrUpdateTime.Interval = 60000 * ulong.Parse(time);
                tmrUpdateTime.Enabled = true;
            }
            // Each slot copies its key only when present. Slots are independent, so a gap such as
            // a missing TimeServer3 just leaves that field null while later slots still load.
            string timeserver1 = config.Get("TimeServer1");
            if (timeserver1 != "notexist")
            {
                TimeServer1 = timeserver1;
            }
            string timeserver2 = config.Get("TimeServer2");
            if (timeserver2 != "notexist")
            {
                TimeServer2 = timeserver2;
            }
            string timeserver3 = config.Get("TimeServer3");
            if (timeserver3 != "notexist")
            {
                TimeServer3 = timeserver3;
            }
            string timeserver4 = config.Get("TimeServer4");
            if (timeserver4 != "notexist")
            {
                TimeServer4 = timeserver4;
            }
            string timeserver5 = config.Get("TimeServer5");
            if (timeserver5 != "notexist")
            {
                TimeServer5 = timeserver5;
            }
            string timeserver6 = config.Get("TimeServer6");
            if (timeserver6 != "notexist")
            {
                TimeServer6 = timeserver6;
            }
            string timeserver7 = config.Get("TimeServer7");
            if (timeserver7 != "notexist")
            {
                TimeServer7 = timeserver7;
            }
            string timeserver8 = config.Get("TimeServer8");
            if (timeserver8 != "notexist")
            {
                TimeServer8 = timeserver8;
            }
            string timeserver9 = config.Get("TimeServer9");
            if (timeserver9 != "notexist")
            {
                TimeServer9 = timeserver9;
            }
            string timeserver10 = config.Get("TimeServer10");
            if (timeserver10 != "notexist")
            {
                TimeServer10 = timeserver10;
            }
        }


        /// <summary>
        /// 指定程序的主入口点
        /// </summary>
        static void Main(string[] args)
        {
            // With no arguments the service control manager hosts the process. The argument
            // Console builds the service directly and calls OnStart itself. Any other first
            // argument falls through, and the process exits without doing anything.
            if (args.Length > 0)
            {
                if (args[0] == "Console")
                {
                    Console.WriteLine("Console");
                    WindowsService t = new WindowsService();
                    t.OnStart(null);
                    // Blocks the main thread so the process stays alive for timer ticks, which run
                    // on background threads and stop once Enter is pressed and Main returns.
                    Console.ReadLine();
                }
            }
            else
            {
                ServiceBase.Run(new WindowsService());
            }
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设置具体的操作，在启动时执行
        /// </summary>
        /// <param name="args">启动参数</param>
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // The first sync runs on its own thread, so OnStart returns to the service control
            // manager without waiting on network calls. Later syncs come from the timer, which the
            // constructor already enabled when Time was set.
            new Thread(new ThreadStart(TimeTask)).Start();
        }

        /// <summary>
        /// 具体的操作，在停止时执行
        /// </summary>
        protected override void OnStop()
        {
            // Only defers to the base class; the timer is left as it is.
            base.OnStop();
        }

        /// <summary>
        /// 指示服务暂停运行，但不一定在暂停模式启动
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
        }

        /// <summary>
        /// 从暂停中恢复时执行
        /// </summary>
        protected override void OnContinue()
        {
            base.OnContinue();
        }

        /// <summary>
        /// 指示系统将要关闭
        /// </summary>
        protected override void OnShutdown()
        {
            base.OnShutdown();
        }

        /// <summary>
        /// 接收执行自定义命令信号
        /// </summary>
        /// <param name="command">当处理程序收到定制命令时传递的数字</param>
        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
        }

        /// <summary>
        /// 系统电源状态更改时的操作
        /// </summary>
        /// <param name="powerStatus">电源广播的状态</param>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// 当从终端服务器会话收到事件时由服务控制管理器执行
        /// </summary>
        /// <param name="changeDescription">会话更改事件的描述</param>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// 组件设计器生成的方法
        /// </summary>
        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Fires once per interval derived from the Time setting, on a thread-pool thread.
        /// </summary>
        private void tmrUpdateTime_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            RunUpdateTime();
        }
        /// <summary>
        /// Tries servers 1 to 10 in order, stopping at the first whose constructor and
        /// Connect(true) both finish without throwing; every exception, including one from a null
        /// server name, just moves on to the next slot. If all ten fail, an error is logged and the
        /// clock is left unchanged.
        /// </summary>
        private void RunUpdateTime()
        {
            NTPClient UpdateTime;
            try
            {
                UpdateTime = new NTPClient(TimeServer1);
                UpdateTime.Connect(true);
            }
            catch
            {
                try
                {
                    UpdateTime = new NTPClient(TimeServer2);
                    UpdateTime.Connect(true);
                }
                catch
                {
                    try
                    {
                        UpdateTime = new NTPClient(TimeServer3);
                        UpdateTime.Connect(true);
                    }
                    catch
                    {
                        try
                        {
                            UpdateTime = new NTPClient(TimeServer4);
                            UpdateTime.Connect(true);
                        }
                        catch
                        {
                            try
                            {
                                UpdateTime = new NTPClient(TimeServer5);
                                UpdateTime.Connect(true);
                            }
                            catch
                            {
                                try
                                {
                                    UpdateTime = new NTPClient(TimeServer6);
                                    UpdateTime.Connect(true);
                                }
                                catch
                                {
                                    try
                                    {
                                        UpdateTime = new NTPClient(TimeServer7);
                                        UpdateTime.Connect(true);
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            UpdateTime = new NTPClient(TimeServer8);
                                            UpdateTime.Connect(true);
                                        }
                                        catch
                                        {
                                            try
                                            {
                                                UpdateTime = new NTPClient(TimeServer9);
                                                UpdateTime.Connect(true);
                                            }
                                            catch
                                            {
                                                try
                                                {
                                                    UpdateTime = new NTPClient(TimeServer10);
                                                    UpdateTime.Connect(true);
                                                }
                                                catch
                                                {
                                                    // Reached only after the tenth attempt also throws.
                                                    // The individual exceptions are discarded, so this
                                                    // entry is the only trace of a failed round.
                                                    this.EventLog.WriteEntry("No time server answered; the clock was not set.", EventLogEntryType.Error);
                                                }

                                            }
                                        }
                                    }

                                }
                            }

                        }
                    }

                }
            }
        }
        /// <summary>
        /// Body of the startup thread from OnStart: it runs one sync, then the thread ends.
        /// </summary>
        private void TimeTask()
        {

            RunUpdateTime();
        }
    }
}
