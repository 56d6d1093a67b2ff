namespace LorlaNia
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    internal class ExecEnvironment
    {
        //the path of the shell, starting process. This could be dpdl-port.exe, wget.exe etc.
        private string cmd = "javaw";
        //parameter for this process
        private string param = "null";
        //exit code of the process
        private int EXIT_CODE;
        //respective process
        private Process proc, cmdProc;
        private Form1 formP;
        private Thread thread;
        private volatile bool running = false;
        private int progressCnt = 0;
        //should be a shell be created?
        private bool createShell;
        //if the shell is hidden?
        private bool isHidden;
        //copy the cached data after the process when set to 1
        private int copyCache = -1;

        /*This is the main class that tries to llaunch the Dpdl processes from the Gui. 
         * The class starts a Process and launches the respective DpdlService from the gui (java-ports).
         * Automatically reads the respective outputstream(ex. Error streams from the java programm) for any Error occoured..
         * parameters cmd(name of the shell or executable), param(parameters or arguments to the executable) and formP
         * could be accessed by the Form1.
         **/
        public ExecEnvironment(Form1 formP_, String cmd_, String param_)
        {
            this.formP= formP_;
            this.cmd=cmd_;
            this.param=param_;
            this.isHidden = true;
            // The thread is created here but not started. initThread starts it, and a Thread can
            // be started only once.
            this.thread = new Thread(new ThreadStart(this.start));
            this.thread.Priority = ThreadPriority.Normal;
        }


        public ExecEnvironment(Form1 formP_, String cmd_, String param_, int copyCache)
        {
            this.formP = formP_;
            this.cmd = cmd_;
            this.param = param_;
            this.copyCache = copyCache;
            this.isHidden = true;
            //creating a thread
            this.thread = new Thread(new ThreadStart(start));
            //set to normal priority
            this.thread.Priority = ThreadPriority.Normal;
        }
        
        public ExecEnvironment(Form1 formP_, String cmd_, String param_, bool createShell_)
        {
            this.formP = formP_;
            this.cmd = cmd_;
            this.param = param_;
            this.createShell = createShell_;
            this.isHidden = true;
            //creating thread
            this.thread = new Thread(new ThreadStart(start));
            //priority Normal
            this.thread.Priority = ThreadPriority.Normal;
        }
        /// <summary>
        /// This constructor creates no thread. It runs the process on the caller's thread and
        /// blocks until it exits, then copies if copyCache is 1.
        /// </summary>
        public ExecEnvironment(Form1 formP_, String cmd_, String param_, bool isHidden_,int z,int copyCache)
        {
            this.formP = formP_;
            this.cmd = cmd_;
            this.param = param_;
            this.copyCache = copyCache;
            this.isHidden = isHidden_;
            //start the execution environment
            startCmd();
        }
        /// <summary>
        /// This stays 0 until startCmd sets it. start() never sets it.
        /// </summary>
        public int getExitCode() 
        {
            return EXIT_CODE;
        }
        public int getProgCnt()
        {
            return this.progressCnt;
        }
       
        public void initThread()
        {
            try
            {
                //set before starting, since start() reads it at once; a background thread lets the program exit after Stop
                this.running = true;
                thread.IsBackground = true;
                //starting thread
                thread.Start();
            }
            catch (Exception e)
            {
                formP.logMsg("Error in Thread sync");
            }
            

        }

        public void killThread()
        {
            //check if process is running
            try
            {
                // Only proc, the process started by start(), is checked and killed here; cmdProc
                // from startCmd is not touched.
                if (proc != null)
                {
                    //suspend thread, if it has not ended yet
                    bool alive = thread.IsAlive;
                    if (alive) thread.Suspend();
                    // This waits a second between suspending the reader thread and killing the
                    // process.
                    Thread.Sleep(1000);
                    //kill the process
                    proc.Kill();
                    this.running = false;
                    //let the reader thread see the end of the stream and finish
                    if (alive) thread.Resume();
                }
            }
            catch (Exception e)
            {
                formP.logMsg("Error in Thread sync");
            }

        }
        public void startCmd()
        {
            //starting process in a shell
            try{
            //special Thread where the awkward output and controller flow is handled
            cmdProc = new Process();
            //set commands
            cmdProc.StartInfo.FileName = cmd;
            //arguments or parameter
            if (param != null)
            {
                cmdProc.StartInfo.Arguments = param;
            }
            cmdProc.StartInfo.CreateNoWindow = isHidden;
            //create shell if false redirect to a java System class
            if (createShell)
            {
                cmdProc.StartInfo.UseShellExecute = true;
            }
            else
            {
                cmdProc.StartInfo.UseShellExecute = false;
            }
            // Output is not redirected here, so WaitForExit cannot stall on a full pipe that
            // nobody reads.
            cmdProc.StartInfo.RedirectStandardOutput = false;
            cmdProc.StartInfo.RedirectStandardError = false;
            //start the process
            cmdProc.Start();
            //wait until it terminates.
            cmdProc.WaitForExit();
            // ExitCode can be read only after the process has exited, which WaitForExit guarantees
            // here.
            EXIT_CODE = cmdProc.ExitCode;
            cmdProc.Dispose();
            // Copying happens only for the value 1. The default of -1, and every other value,
            // skips it.
            if (copyCache == 1)
            {
                //copy all recieved SMSes
                copyCachedData();
            }
            }
            catch (Exception e)
            {
                formP.logMsg("error in executing shell");
                // -1 marks a launch or wait failure. An exception thrown from copyCachedData would
                // also land here, but that method catches its own errors.
                EXIT_CODE =-1;
            }
        }
        /**
         * copy all wget cached and get requested files to the SystemSMS folder for
         * assuring an unique backup, as well as being able to process all unlimited
         * number of SMS in the same time.
         * */
        public void copyCachedData(){
            //copy ini or other datas to the DpdlServices folder
            try
            {
                // The source path is relative to the current working directory, while the
                // destination is rooted at Form1.FULL_PATH.
                String directoryName = "./DpdlServices/SMS_Outbox/" + Form1.getGATEWAY() + "/cyvidor/DpdlServices/SMS_Outbox";
                DirectoryInfo d = new DirectoryInfo(directoryName);
                // A missing directory throws here. The outer catch then skips both folders and
                // logs the connection message.
                FileInfo[] files = d.GetFiles();
                //copying all wget cached files and other requested files to the DpdlServices directory
                //except the wget.exe
                foreach (FileInfo file in files)
                {
                    formP.logMsg("copying file: " + file.Name);
                    try
                    {
                        // Existing files of the same name are overwritten. wget.exe is copied too
                        // but stays in the cache.
                        File.Copy(file.FullName, Form1.FULL_PATH + "\\DpdlServices\\SMS_Outbox\\" + file.Name, true);
                        //delete file afterswards
                        if (!file.Name.Equals("wget.exe"))
                        {
                            File.Delete(file.FullName);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one file is logged and the loop goes on with the next file,
                        // so a source may be left undeleted after a partial copy.
                        formP.logMsg("Error in copying file");
                    }
                }//end foreach

                //copying complete SystemSMS(Inbox) content
                //copying the ini files to the SystemSMS downloaded from the gateway
                //since much more space is there to hold the data
                directoryName = "./DpdlServices/SMS_Outbox/" + Form1.getGATEWAY() + "/cyvidor/DpdlServices/SystemSMS";
                d = new DirectoryInfo(directoryName);
                // Only .ini files are taken from the inbox cache; any other file stays where it
                // is.
                files = d.GetFiles("*.ini");
                foreach (FileInfo file in files)
                {
                    formP.logMsg("copying file: " + file.Name);
                    try
                    {
                        // The delete runs only after the copy succeeds, so a failed copy keeps the
                        // source file for the next run.
                        File.Copy(file.FullName, Form1.FULL_PATH + "\\DpdlServices\\SystemSMS\\" + file.Name,true);
                        //delete file afterswards
                        File.Delete(file.FullName);
                    }
                    catch (Exception e)
                    {
                        formP.logMsg("Error in copying file");
                    }
                }//end foreach
            }
            catch (Exception e)
            {
                formP.logMsg("No Online data available, please check you connection with the GATEWAY configured");
            }//end try-catch

        }//end copyCachedData()
        public void start()
        {
            formP.logMsg("starting Dpdl-Engine...");
            try
            {

                proc = new Process();
                //set commds
                proc.StartInfo.FileName = cmd;
                //arguments
                if (param != null)
                {
                    proc.StartInfo.Arguments = param;
                }
                proc.StartInfo.CreateNoWindow = isHidden;
                //create shell if false redirect to a java System class
                if (createShell)
                {
                    proc.StartInfo.UseShellExecute = true;
                }
                else
                {
                    proc.StartInfo.UseShellExecute = false;
                }
                //a shell has no streams to redirect
                proc.StartInfo.RedirectStandardOutput = !createShell;
                proc.StartInfo.RedirectStandardError = !createShell;

                proc.Start();

                //read output stream
                string str = "null";
                // With a shell there are no readable streams, so no output is read and the cache
                // is not copied.
                if (!createShell)
                {
                    //stderr is drained meanwhile, so a child that writes much to it cannot block
                    Task<string> err = proc.StandardError.ReadToEndAsync();
                    // The loop runs only while running is true.
                    while (str != null && this.running)
                    {
                        //read line per line
                        str = proc.StandardOutput.ReadLine();
                        if (str != null)
                        {
                            // A stdout line starting with "ERROR" ends the loop. err.Result then
                            // blocks until the child closes its error stream, so the whole error
                            // output is logged as one message.
                            if (!str.StartsWith("ERROR"))
                            {
                                formP.logMsg(str);
                                // This counts non-error stdout lines only, and getProgCnt reports
                                // it.
                                progressCnt++;
                                //increment progressbar
                                formP.incrStatus();
                                // The bar is reset straight after each step, so every output line
                                // shows as a single tick rather than a growing total.
                                formP.resetStatus();
                            }
                            else
                            {
                                //if any error occoured in the process log it.
                                formP.logMsg(err.Result);
                                break;
                            }
                        }
                        else
                        {
                            // A null line means stdout has reached end of stream. This is the only
                            // path in start() that copies the cache; leaving through the ERROR
                            // branch or an exception skips the copy.
                            formP.logMsg("No stdout");
                            if (copyCache == 1)
                            {
                                //copy all recieved SMSes
                                copyCachedData();
                            }
                            break;
                        }
                    }//end while
                }//end if(!createShell)               
            }
            catch (Exception e)
            {
                formP.logMsg("Error in starting Dpdl support for PELTEVIK_BlueInfo application");

            }//end Try
        }//end start()
    }//end class ExecEnvironment
}
