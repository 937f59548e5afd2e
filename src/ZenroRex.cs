using System;
using System.IO;
using System.Threading;
using System.Text;
using Microsoft.Win32;
using System.Management;
using System.Diagnostics;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Net;
using System.Net.Sockets;
using log4net;
using log4net.Config;
using log4net.Repository;
using log4net.Appender;
using log4net.Layout;
using log4net.Core;
using System.Reflection;
using System.Runtime.Remoting;

[assembly: XmlConfigurator]

namespace fenritia.proxy.ZenroRex
{
	internal class ZenroRex : System.ServiceProcess.ServiceBase
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static readonly bool isDebugEnabled = log.IsDebugEnabled;
		private static readonly bool isInfoEnabled = log.IsInfoEnabled;

		private TcpListener myListener;
		private string myversion = "ZenroRex 10.1.00 09142016-121500";

		private static Mutex mutX = null;
		private System.Threading.Thread th;
		private string path = "";
		private int port = 1248;//TCP listener Port. 1248 by defult.
		private int max_threads = 40;//The max amount of simultaneous client sessions the server can handle. 40 by default.
		private int command_timeout = 300;//Default time in seconds to wait for a command to process on the remote host
		private bool is_command_timeout_set = false;//used to track if the value for command_timeout is passed as a value in the request
		private string startupcfg = "zenrorex.properties";//startup configuration file found in \FENRITIA\conf\
		private string pass = null;//authentication password, set by pass in zenrorex.properties; with none set every request is refused. 
		private bool active_check = true;//used by the main listner to stile its execution. false breaks the execution.
		private bool active_ip_accept_list = false;//detmines if the ip_accept_list.properties file is to be read for allowing incoming active checks.
		private int tcpbuffersize = 4096;//initial size of the tcp/ip receive buffer.
		private int active_timeout = 20;//time in seconds before closeing socket.
		
		public System.Diagnostics.EventLog myLog;
		private System.ComponentModel.Container components;

        /// <summary>
        /// FENRITIA WMI Server
        /// </summary>
		public ZenroRex()
		{
            AutoLog = false;
			CanPauseAndContinue = false;
			CanStop = true;
			try
			{
				if (!System.Diagnostics.EventLog.SourceExists("ZenroRex"))
				{
					System.Diagnostics.EventLog.CreateEventSource("ZenroRex", "Application");
				}
				myLog = new EventLog();
				myLog.Source = "ZenroRex";
				myLog.Log = "Application";
			}
			catch {}

			InitializeComponent();
		}		

		private string binDirectory = "";
		private string[] argx;


		// The main entry point for the process

        /// <summary>
        /// Main
        /// </summary>
        /// <param name="args"></param>
		private static void Main(string[] args)
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;

			ServicesToRun = new System.ServiceProcess.ServiceBase[] {new ZenroRex()};

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

        /// <summary>
        /// Initialize
        /// </summary>
		private void InitializeComponent()
		{
			// ZenroRex
			this.ServiceName = "ZenroRex";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
 
		/// <summary>
		/// Overriden OnStart: Fires when the service is started.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			argx = args;

			Thread th = new Thread(new ThreadStart(this.OnStart1));
			th.Start();
		}
		
		/// <summary>
		/// Called to get the imagepath for ZenroRex after the service has been installed
		/// </summary>
		private void OnStart1()
		{
			if (isInfoEnabled) log.Info("ZenroRex Starting...");

			//Set Path to Directory with config files under FENRITIA package directory for agent.
			try
			{
				path = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ZenroRex").GetValue("ImagePath").ToString();
				//Assumption: ZenroRex.exe file is being invoked from FENRITIA\bin directory
				//Therefore, it is safe to extract base config path from the executable path
				path = path.Substring(1, path.LastIndexOf("\\bin"));
				//Real example: D:\fenritia\bin\ZenroRex.exe
				//D:\fenritia\ will be our base path
			}
			catch (Exception e)
			{
				myLog?.WriteEntry("OnStart1(): Problem with finding imagepath form registry: " + e.Message + "\n" + e.StackTrace, EventLogEntryType.Error, 1001);
				log.Error("OnStart1(): Problem with finding imagepath form registry: " + e.Message, e);
			}

			startupcfg = path + "conf\\" + startupcfg;
			binDirectory = path + "bin\\";

			//for every config in the config file try and configure it first, program overrides the config
			saveconfig();
			try
			{
				check_startup_config();//try and parse
			}
			catch (Exception d)
			{
				myLog?.WriteEntry("OnStart1(): Exception - Startup config file failed: " + myversion + " : " + d.Message + "\n" + d.StackTrace, EventLogEntryType.Warning, 1002);
				log.Error("OnStart1(): Exception - Startup config file failed :-" + myversion + " : " + d.Message, d);
			}

			try
			{
				mutX = new Mutex();
			}
			catch (Exception e)
			{
				myLog?.WriteEntry("OnStart1(): Exception occured During Preformance counter Constructor getprefcounters : " + e.Message + "\n" + e.StackTrace, EventLogEntryType.Error, 1008);
				log.Error("OnStart1(): Exception occured During Preformance counter Constructor getprefcounters : " + e.Message, e);
			}

			//TCP instantiation
			try
			{
				myListener = new TcpListener(IPAddress.Any, port);
			}
			catch (Exception e)
			{
				myLog?.WriteEntry("ZenroRex failed to instantiate TCPListener :-" + myversion + " : " + e.Message + "\n" + e.StackTrace, EventLogEntryType.Warning, 1003);
                log.Error("OnStart1(): ZenroRex failed to instantiate TCPListener Active checks are being disabled:-" + myversion + " : " + e.Message, e);
				active_check = false;
			}

			//Socket start and handling
			try
			{
				if (active_check) myListener.Start();
			}
			catch (Exception m)
			{
				myLog?.WriteEntry("OnStart1(): TCP Listener Failed to Start Service will stop. Active checks will be disabled. :" + m.Message + "\n" + m.StackTrace, EventLogEntryType.Warning, 1005);
				log.Error("OnStart1(): TCP Listener Failed to Start Service will stop. :" + m.Message, m);
				myListener.Stop();
				active_check = false;
			}

			ThreadPool.SetMinThreads(5, 5);

			ThreadPool.SetMaxThreads(max_threads, max_threads);

			try
			{
				th = new Thread(new ThreadStart(this.StartListen));
				th.Start();
			}
			catch (Exception n)//not sure how this exception can occur. Giving sufficient mem on windows 2k3 should not escape exception
			{
				myLog?.WriteEntry("Failed to instantiate and Start Thread the - main listener thread : " + n.Message + "\n" + n.StackTrace, EventLogEntryType.Error, 1007);
				log.Error("OnStart1(): Failed to instantiate and Start Thread the - main listener thread : " + n.Message, n);
				active_check = false;
				myListener.Stop();
			}

			myLog?.WriteEntry("OnStart1(). Current Configuration:\n" + print_config(), EventLogEntryType.Information, 1004);
			log.Info("OnStart1(). Current Configuration:\n" + print_config());

		}// END OF void OnStart1()

		/// <summary>
		/// Backup the config file in case the process crashes, save config
		/// </summary>
		private void saveconfig()
		{
			//copy the config file to backup to config
			try
			{
				if (System.IO.File.Exists(startupcfg))
				{
					System.IO.File.Copy(startupcfg, startupcfg + ".backup.zenrorex", true);
				}
			}
			catch {}
		}

		/// <summary>
		/// Configure to startup.properties file
		/// </summary>
		private void check_startup_config()
		{
			try
			{
				System.IO.FileStream fileStream;
				System.IO.TextReader txtreader;
				try
				{
					if (!System.IO.File.Exists(startupcfg))
					{
						myLog?.WriteEntry("check_startup_config(): Startup Config File Missing", EventLogEntryType.Warning, 19001);
						log.Info("check_startup_config(): Startup Config File Missing");
						return;
					}
					fileStream = new System.IO.FileStream(startupcfg, System.IO.FileMode.Open, System.IO.FileAccess.Read);
					txtreader = new System.IO.StreamReader(fileStream);
				}
				catch (Exception e)
				{
					myLog?.WriteEntry("Error while opening file reader for zenrorex.properties. ERROR: " + e.Message + "\n" + e.StackTrace, EventLogEntryType.Warning, 19001);
					log.Error("check_startup_config(): Error while opening file reader for zenrorex.properties. ERROR: " + e.Message, e);
					return;
				}

				log.Info("check_startup_config(): Opened zenrorex.properties " + startupcfg);

				//main loop of file reading
				string paramLine = null;
				while ((paramLine = txtreader.ReadLine()) != null)
				{
					paramLine.Trim();
					if (paramLine.Length == 0) continue;

					if (paramLine[0] == '#') continue;

					if ((paramLine[0] >= '0' && paramLine[0] <= '9'))
					{
						log.Info("check_startup_config(): BAD Command for startup config: " + paramLine);
						myLog?.WriteEntry("BAD Command for startup config: " + paramLine, EventLogEntryType.Warning, 19000);
						continue;
					}

					string[] cfg = paramLine.Trim().Split(new char[] { '=' });
					if (cfg.Length == 2)
					{
						if (cfg[0].Trim().Length == 0 || cfg[1].Trim().Length == 0)
						{
							log.Info("check_startup_config(): BAD Command for startup config: " + paramLine);
							continue;
						}

						string shownVal = cfg[0].Trim('"').Trim().ToLower().Equals("pass") ? "****" : cfg[1];
						if (passive_change_config(cfg[0].Trim('"').Trim(), cfg[1].Trim('"').Trim()))
						{
							log.Info("check_startup_config(): Modified Config: " + cfg[0] + " " + shownVal);
						}
						else
						{
							log.Info("check_startup_config(): Modified Config: " + cfg[0] + ", " + shownVal + " Failed or Unkown problem.");
						}

					}//end if 2

					if (cfg.Length != 2)
					{
						log.Info("check_startup_config(): CFG ERROR - wrong number of paramseters " + paramLine);
						foreach (string part in cfg)
							log.Info("check_startup_config(): #" + part + "#");
						log.Info("");
					}


				}//end main reading file while loop

				txtreader.Close();
				fileStream.Close();

			}
			catch (Exception e)
			{
				myLog?.WriteEntry("check_startup_config(): Exception while processing Startup Config File: " + e.Message + "\n" + e.StackTrace, EventLogEntryType.Warning, 19002);
				log.Error("check_startup_config(): Exception while processing Startup Config File: " + e.Message, e);
			}

		}//End check_startup_Config()

		/// <summary>
		/// Print the current configuration
		/// </summary>
		private string print_config()
		{
			string rStr = "Version: " + myversion;
			rStr += ";\nZenroRex Config Path: " + path;
			rStr += ";\nStartup Config: " + startupcfg;
			rStr += ";\nPort: " + port;
			rStr += ";\nActive_timeout: " + active_timeout;
			rStr += ";\nActive_ip_accept_list: " + active_ip_accept_list;
			return rStr;
		}//End print_config()

        /// <summary>
        /// Passive change major config variables, e.g. port and ip_accept_lit
        /// </summary>
        /// <param name="param"></param>
        /// <param name="val"></param>
        /// <returns></returns>
		private bool passive_change_config(string param, string val)
		{
			try
			{
				//used to read int 
				int int_val = -1;

				//these are used to read the double values
				double double_val;
				//used for config ev
				bool boolean_val = false;

				//convert value into either int, double or string
				bool is_val_int = false;
				bool is_val_bool = false;
				if (Double.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.CurrentInfo, out double_val))
				{
					int_val = Convert.ToInt32(double_val);
					is_val_int = true;
				}
				else
				{
					is_val_int = false;
					if (val.ToUpper().Trim().Equals("FALSE") || val.ToUpper().Trim().Equals("TRUE"))
					{
						is_val_bool = true;
						boolean_val = Boolean.Parse(val);
					}
					else
					{
						is_val_bool = false;
					}
				}

				if (is_val_int && param.ToLower().Trim().Equals("port"))
				{
					port = int_val;
					return true;
				}
				else if (is_val_bool && param.ToLower().Equals("active_ip_accept_list"))
				{
					active_ip_accept_list = boolean_val;
					return true;
				}
				else if (param.ToLower().Equals("pass"))
				{
					pass = val;
					return true;
				}
				else if (is_val_int && param.ToLower().Trim().Equals("max_threads"))
				{
					max_threads = int_val;
					return true;
				}
				else if (is_val_int && param.ToLower().Trim().Equals("command_timeout")) 
				{
					command_timeout = int_val;
					is_command_timeout_set = true;
					return true;
				}
			}
			catch
			{
				return false;
			}
			return false;
		}//End passive_change_config(string, string)

        /// <summary>
        /// Shut the service down
        /// </summary>
		protected override void OnStop()
		{

			if (isInfoEnabled) log.Info("ZenroRex Stopping...");

			//back up the config file
			saveconfig();

			//destroy the thread
			try
			{
				th.Abort();
			}
			catch (Exception al)
			{
				myLog?.WriteEntry("Exception aborting thread the - main thread : " + al.Message + "\n" + al.StackTrace, EventLogEntryType.Warning, 3001);
				log.Error("OnStop(): Exception aborting thread the - main thread : " + al.Message, al);
			}

			//stop the listner
			try
			{
				log.Info("Stopping  TCP Socket Listner...");
				myListener.Stop();
			}
			catch (Exception al)
			{
				myLog?.WriteEntry("Exception Stopping listener : " + al.Message + "\n" + al.StackTrace, EventLogEntryType.Warning, 3002);
				log.Error("OnStop(): Exception Stopping listener : " + al.Message, al);
			}

			//destroy mutex
			try
			{
				mutX.Close();
			}
			catch (Exception al)
			{
				myLog?.WriteEntry("Exception disposing of counters : " + al.Message + "\n" + al.StackTrace, EventLogEntryType.Warning, 3004);
				log.Error("OnStop(): Exception disposing of counters : " + al.Message, al);
			}

			log.Info("OnStop(): ZenroRex Ending. Version: " + myversion);
			myLog?.WriteEntry("ZenroRex Ending. Version: " + myversion, EventLogEntryType.Information, 3005);

			if (isInfoEnabled) log.Info("ZenroRex Stopped.");

			myLog?.WriteEntry("ZenroRex Ended :-" + myversion, EventLogEntryType.Information, 3005);
		}//End OnStop()

		/// <summary>
		/// Main Listner that accepts client conects and fires off threads to handle them
		/// </summary>
		private void StartListen()
		{
			if (isInfoEnabled) log.Info("StartListen(): Start.");
			int Client = 0;
			while (true)
			{
				if (active_check == false)
				{
					log.Info("");
					log.Info("StartListen(): break out of active Listener.");
					break;//since start listner runs in a main thread it will break out of that thread and the while loop that runs the program
				}

				try
				{
					//increase the tcp defult connection limit
					System.Net.ServicePointManager.DefaultConnectionLimit = 400;

					log.Info("StartListen(): Waiting for Client Connection: " + ++Client + " !!!");

					Socket socket;

					try
					{
						socket = myListener.AcceptSocket();
					}
					catch
					{
						continue;
					}

					if (socket.Connected == false) continue;

					if (active_ip_accept_list == true)
					{
						if (isInfoEnabled)
						{
							log.Info("StartListen(): testing Active check Accept IP");
							log.Info("StartListen(): local endpoint: " + socket.LocalEndPoint.ToString());
							log.Info("{0} - StartListen(): Remote endpoint: " + socket.RemoteEndPoint.ToString());
						}
						//determine if client machine is in trust list
						if (System.IO.File.Exists(path + "conf\\ip_accept_list.properties"))
						{
							System.IO.FileStream fileStream = System.IO.File.OpenRead(path + "conf\\ip_accept_list.properties");
							System.IO.TextReader txtreader = new System.IO.StreamReader(fileStream);

							string paramLine = null;
							bool see_if_ip_exists = false;

							while ((paramLine = txtreader.ReadLine()) != null)
								if (paramLine.Trim().Length != 0)
									if (paramLine[0] != '#') // ignore lines that start with #
										if (socket.RemoteEndPoint.ToString().Split(new char[] { ':' })[0].Equals(paramLine.Trim()))
										{
											see_if_ip_exists = true;
											break;
										}

							//do not allow incomming client
							if (see_if_ip_exists == false)
							{
								txtreader.Close();
								fileStream.Close();

								string printstr = "ERROR: ZenroRex refuses to process Request. IP not in " + path + "conf\\ip_accept_list.properties";
								Byte[] bw = Encoding.ASCII.GetBytes(printstr);
								socket.Send(bw);

								log.Info("");
								log.Info("StartListen(): Active check regected from {1} " + socket.RemoteEndPoint.ToString());
								socket.Shutdown(SocketShutdown.Both);
								socket.Close();
								continue;
							}

							txtreader.Close();
							fileStream.Close();
						}
						else
						{
							log.Info("StartListen(): No " + path + "conf\\ip_accept_list.properties file to parse will accept all incomming active checks");
						}
					}
					//try and handle connection in another thread
					log.Info("");
					log.Info("StartListen(): CLIENT " + Client + " Connected");
					log.Info("StartListen(): Client " + socket.RemoteEndPoint.ToString() + " connected to Server " + socket.LocalEndPoint.ToString());

					dumpActiveThreadCount();
					log.Info("StartListen(): Assigning client " + socket.RemoteEndPoint.ToString() + " to processing thread.");

					//dispatch new thread to service client request
					ThreadPool.QueueUserWorkItem(new WaitCallback(myconnect), socket);
				}
				catch (ThreadAbortException tae)
				{
					if (active_check == false) continue;
					myLog?.WriteEntry("StartListen(): The Client processing thread aborted due to an unknown issue: " + tae.Message + "\n" + tae.StackTrace, EventLogEntryType.Information, 4001);
					log.Error("StartListen(): The Client processing thread aborted due to an unknown issue: " + tae.Message, tae);
				}
				catch (Exception e) //when attempt to accept connection times out or socket is shutdown we exit out of this catch block 10 seconds after socket closes due to exit of while loop
				{
					if (active_check == true)
					{
						myLog?.WriteEntry("StartListen(): ZenroRex active check socket failed: " + e.Message + "\n" + e.StackTrace, EventLogEntryType.Warning, 4002);
						log.Error("StartListen(): ZenroRex active check socket failed: " + e.Message, e);
						try
						{
							Thread.Sleep(500);
							myListener.Stop();
							myListener.Start();
						}
						catch (Exception al)
						{
							myLog?.WriteEntry("StartListen(): Accept socket failed: " + al.Message + "\n" + al.StackTrace, EventLogEntryType.Warning, 4003);
							log.Error("StartListen(): Accept socket failed: " + al.Message + "\n", al);
							break;
						}
					}
					continue;
				}//end 2nd type exception
			}//end while loop accept tcp

		}// END OF StartListen()

        /// <summary>
        /// Hide the parameters of Exchange Powershell commands
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        internal static string hideParams(string str) {
            if(str == null) return str;
            if(str.IndexOf("convertto-securestring", StringComparison.OrdinalIgnoreCase) < 0) return str;
            return "Exchange Powershell Command";
        }//End hideParams(string)

        /// <summary>
        /// Assigns new client thread to process new client request.
        /// </summary>
        /// <param name="socket"></param>
        private void myconnect(Object socket)
        {
            Socket handler = (Socket)socket;

            string myclientpoint = handler.RemoteEndPoint.ToString();

            //NDC is used to store per thread diagnostic context (essentially user session information)
            //Create a new NDC so that every message logged on this thread will be prepended with thread id.
            log4net.NDC.Push(Thread.CurrentThread.ManagedThreadId + ":");

            log.Info("Thread Started for client " + myclientpoint);

            string printstr = null;

            byte[] realsend = null;
            byte[] recievebytes = new byte[tcpbuffersize];
            string[] commands = null;

            try
            {
                handler.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, active_timeout * 1000);// command timed out before finishing
                handler.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, active_timeout * 1000);// no command sent

                int bytesrec = handler.Receive(recievebytes);
                if (bytesrec == 0)
                {//client is gone 
                    log.Error("Client is no longer connected.");
                    return;
                }
                while (handler.Poll(200000, SelectMode.SelectRead))
                {//the rest of a request longer than the buffer or sent in more segments
                    if (bytesrec == recievebytes.Length) Array.Resize(ref recievebytes, bytesrec + tcpbuffersize);
                    int morebytes = handler.Receive(recievebytes, bytesrec, recievebytes.Length - bytesrec, SocketFlags.None);
                    if (morebytes == 0) break;
                    bytesrec += morebytes;
                }

                commands = parse_command(Encoding.ASCII.GetString(recievebytes, 0, bytesrec));
                foreach (string param in commands)
                {
                    log.Info("Params: " + (param == commands[0] ? "****" : hideParams(param)));
                }

                if (commands == null)
                {//did not recieve a command
                    log.Error("Did not recieve Command to process.");
                    printstr = "ERROR: Did not receive Command to process.";
                }
                else if (commands.Length < 2)
                {//not enough commands passed in. Ignore Request, lots problems with some active check scripts
                    log.Error("Unknown request type. Not enough arguments to process request.");
                    printstr = "ERROR: Unknown request type. Not enough arguments to process request.";
                }
                else if (!commands[0].Equals(pass))
                {
                    log.Error("Password Mismatch.");
                    printstr = "ERROR: Wrong password.";
                }
                else 
                {//Do a series of if else statements to find out what command exit process is
					int cmdId = -1;
					string commandId = commands[1];
					try
					{
						commandId = commands[1].Split(new char[]{'.'})[0];  //4.3456345.0034isdfkladskljflaksdfm, 4 is actual command and 3456345.0034isdfkladskljflaksdfm is the id
						cmdId = Convert.ToInt32(commandId);
					}
					catch (Exception e)
					{
						log.Error(" ERROR - Bad Option: " + commandId + ". Error: " + e.Message, e);
						printstr = "ERROR: Unknown Command. Invalid command number " + commandId;
					}
                        
         
                    if (cmdId == 1)
                    {
                        try {
                            printstr = myversion;
                        } catch (Exception e) {
                        	log.Error("Could not retrieve Version Number: " + myversion + ". Error: " + e.Message, e);
                            printstr = "ERROR: Could not process check version()." + e.Message + "|" + e.StackTrace;
                        }
                    }
         
					if (cmdId > 1) {
                        using (NDC.Push(commands.Length > 4 ? commands[4].Split(':')[0] : "")) {
                            if (cmdId == 2) {
                                try {
                                    printstr = new CommandExecutor(path, log, commands).makeWMICalls();
                                } catch (Exception e) {
                                    log.Error("Exception during makeWMICalls function. Error: " + e.Message, e);
                                    printstr = "ERROR: Could not process makeWMICalls()." + e.Message + "|" + e.StackTrace;
                                }
                            }
                            else if (cmdId == 3) {
                                try {
                                    CommandExecutor ce = new CommandExecutor(path, log, commands);
                                    ce.setCommandTimeoutSet(is_command_timeout_set);
                                    ce.setCommandTimeout(command_timeout);
                                    printstr = ce.executeRemoteCommand();
                                } catch (Exception e) {
                                    log.Error("Exception during executeRemoteCommand function. Error: " + e.Message, e);
                                    printstr = "ERROR: Could not executeRemoteCommand()." + e.Message + "|" + e.StackTrace;
                                }
                            }
							else if (cmdId == 4)
							{
								try
								{
									CommandExecutor ce = new CommandExecutor(path, log, commands);
                                    ce.setCommandTimeoutSet(is_command_timeout_set);
                                    ce.setCommandTimeout(command_timeout);
									printstr = ce.executeRemoteCommandReturnOutput();
								}
								catch (Exception e)
								{
									log.Error("Exception during executeRemoteCommandReturnOutput function. Error: " + e.Message, e);
									printstr = "ERROR: Could not executeRemoteCommandReturnOutput()." + e.Message + "|" + e.StackTrace;
								}
							}
							else if (cmdId == 5)
							{
								try
								{
                                    CommandExecutor ce = new CommandExecutor(path, log, commands);
                                    ce.setCommandTimeoutSet(is_command_timeout_set);
                                    ce.setCommandTimeout(command_timeout);
									printstr = ce.executeRemoteScriptReturnOutput();
								}
								catch (Exception e)
								{
									log.Error("Exception during executeRemoteScriptReturnOutput function. Error: " + e.Message, e);
									printstr = "ERROR: Could not executeRemoteScriptReturnOutput()." + e.Message + "|" + e.StackTrace;
								}
							}
							else if (cmdId == 6)
							{
								try
								{
                                    CommandExecutor ce = new CommandExecutor(path, log, commands);
                                    ce.setCommandTimeoutSet(is_command_timeout_set);
                                    ce.setCommandTimeout(command_timeout);

                                    printstr = ce.executeRemoteCommandScriptReturnOutput();
								}
								catch (Exception e)
                                {
									log.Error("Exception during executeRemoteCommandScriptReturnOutput function. Error: " + e.Message, e);
									printstr = "ERROR: Could not executeRemoteCommandScriptReturnOutput()." + e.Message + "|" + e.StackTrace;
								}
							}
							else if (cmdId == 7 || cmdId == 8)
							{
								try
								{
									CommandExecutor ce = new CommandExecutor(path, log, commands);
                                    ce.setCommandTimeoutSet(is_command_timeout_set);
                                    ce.setCommandTimeout(command_timeout);
									printstr = ce.hBAVerifyCopyExecuteReturnOutput(cmdId);
								}
								catch (Exception e)
								{
									log.Error("Exception during executeCopyRemoteScriptReturnOutput function. Error: " + e.Message, e);
									printstr = "ERROR: Could not executeCopyRemoteScriptReturnOutput()." + e.Message + "|" + e.StackTrace;
								}
							}
							else if (cmdId == 9)
							{
								try
								{
									printstr = new CommandExecutor(path, log, commands).getHbaLUNMappings();
								}
								catch (Exception e)
								{
									log.Error("Exception during getHBALUNMappings function. Error: " + e.Message, e);
									printstr = "ERROR: Could not execute getHBALUNMappings()." + e.Message + "|" + e.StackTrace;
								}
							}
							else if (cmdId == 10)
							{
								try
								{
                                    printstr = new CommandExecutor(path, log, commands).executeSCLICopy();
								}
								catch (Exception e)
								{
									log.Error("Exception during executeSCLICopy function. Error: " + e.Message, e);
									printstr = "ERROR: Could not execute getHBALUNMappings()." + e.Message + "|" + e.StackTrace;
								}
							}
							else if (cmdId == 11)
							{
								try
								{
									printstr = new CommandExecutor(path, log, commands).putFiles();
								}
								catch (Exception e)
								{
									log.Error("Exception in copyFiles function. Error: " + e.Message, e);
									printstr = "ERROR: Could not execute copyFiles()." + e.Message + "|" + e.StackTrace;
								}
							}
							else if (cmdId == 12)
							{
								try
								{
									printstr = new CommandExecutor(path, log, commands).getFilesProperties();
								}
								catch (Exception e)
								{
									log.Error("Exception in getFilesProperties function. Error: " + e.Message, e);
									printstr = "ERROR: Could not execute getFilesProperties()." + e.Message + "|" + e.StackTrace;
								}
							}
							else if (cmdId == 13)
							{
								try
								{
									printstr = new CommandExecutor(path, log, commands).deleteFiles();
								}
								catch (Exception e)
								{
									log.Error("Exception in deleteFiles function. Error: " + e.Message, e);
									printstr = "ERROR: Could not execute deleteFiles()." + e.Message + "|" + e.StackTrace;
								}
							}
							else if (cmdId == 14)
							{
								try
								{
									new CommandExecutor(path, log, commands).getFile(handler);
								}
								catch (Exception e)
								{
									log.Error("Exception in deleteFiles function. Error: " + e.Message, e);
									printstr = "ERROR: Could not execute deleteFiles()." + e.Message + "|" + e.StackTrace;
								}
								return;
							}
                            else if (cmdId == 15) {
                                try {
                                    printstr = new CommandExecutor(path, log, commands).executeRemoteScript();
                                } catch (Exception e) {
                                    log.Error("Exception in executeRemoteScript function. Error: " + e.Message, e);
                                    printstr = "ERROR: Could not execute executeRemoteScript()." + e.Message + "|" + e.StackTrace;
                                }
                            }
                            else if (cmdId == 16) {
                                try {
                                    printstr = new CommandExecutor(path, log, commands).executeRemoteScriptAsync();
                                } catch (Exception e) {
                                    log.Error("ERROR - Exception in executeRemoteScriptAsync function. Error: " + e.Message, e);
                                    printstr = "ERROR: Could not execute executeRemoteScriptAsync()." + e.Message + "|" + e.StackTrace;
                                }
                            }
                            else if (cmdId == 17) {
                                try {
                                    printstr = new CommandExecutor(path, log, commands).isRemoteProcessAlive();
                                } catch (Exception e) {
                                    log.Error("ERROR - Exception in isRemoteProcessAlive function. Error: " + e.Message, e);
                                    printstr = "ERROR: Could not execute isRemoteProcessAlive()." + e.Message + "|" + e.StackTrace;
                                }
                            }
							else
							{//not one of the known commands
								log.Error("Unknown Request. Command not found for CMD Id: " + commands[1] + ". String recieved: " + commands.ToString());
								printstr = "ERROR: Unknown Command. Command not found for CMD Id: " + cmdId;
							}
						}}
                    
                    realsend = Encoding.ASCII.GetBytes(printstr ?? "ERROR: Unknown Command. Command not found for CMD Id: " + cmdId);
                    handler.Send(realsend);

                }//end command type else, all commands run here
			}
            
			catch (Exception e)
            {
				try {
					log.Error("Exception caught during myconnect : " + e.Message, e);
                } catch (Exception a) { }
				
			} 
            
            finally // close out and clean up info sent from client request
			{
				log.Info("Thread Done for client " + myclientpoint);
                if (handler != null) {
                    try
                    {
                        log4net.NDC.Pop();
                        handler.Shutdown(SocketShutdown.Both);
                        handler.Close();
                    }
                    catch (Exception e) { }
                }

                realsend = null;
                printstr = null;
                recievebytes = null;
                commands = null;
				myclientpoint = null;
			}
            
		}//End myconnect(Socket)

        /// <summary>
        /// Parse the command which is separated by '&'.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private string[] parse_command(string s)
        {
            return s.Split(new char[] { '&' });
        }//End parse_command(string);

        /// <summary>
        /// Parse the command separated by the char argument
        /// </summary>
        /// <param name="s"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private string[] parse_command(string s, char c)
        {
            string[] rStr = new string[s.Split(new char[] { c }).Length];
            int i = 0;
            foreach (string x in s.Split(new char[] { c }))
            {
                rStr[i++] = x.Trim();
            }
            return rStr;
        }// End parse_command(string)

        /// <summary>
        /// Concatenate string
        /// </summary>
        /// <param name="s"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private string cat_command(string[] s, char c)
        {//different from indexsearch return the args in a string no file operations trim sides
            string rStr = null;

            if (s.Length == 0)
                return null;

            bool is_first = true;
            foreach (string x in s)
            {
                if (is_first)
                {
                    rStr = x.Trim();
                    is_first = false;
                }
                else
                    rStr = rStr + c + x.Trim();
            }
            return rStr;
        }//End cat_command()

        /// <summary>
        /// Dumps the current number of active connections (active threads)
        /// </summary>
        private void dumpActiveThreadCount()
        {
            int numServThreads, numAvailThreads;
            int dummy = 0;

            ThreadPool.GetMaxThreads(out numServThreads, out dummy);
            ThreadPool.GetAvailableThreads(out numAvailThreads, out dummy);

            log.Info("Active Threads = " + (numServThreads - numAvailThreads));
        }//End dumpActiveThreadCount()

    }//End class ZenroRex

}//End namespace ZenroRex
