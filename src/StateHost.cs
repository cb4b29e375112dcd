/*
 * Runs a state host whose remoting setup comes from the file named by an environment variable, and
 * keeps it alive until told to stop or until its parent goes away. Main kills any earlier instance
 * recorded in a pid file in /tmp, applies the remoting configuration, writes its own pid and then
 * blocks in WaitForExit. WaitForExit wakes every five seconds and returns on SIGINT, SIGTERM or
 * SIGUSR1, when the parent is gone, during the restart window, or once the unhandled-exception
 * handler has set crashing.
 */
using System;
using Mono.Unix;
using Mono.Unix.Native;
using System.Runtime.Remoting;
using System.IO;
using System.Threading;
using System.Text;
namespace AspStateHost {
    public class StateHost {
        /// <summary>
        /// Captured at start-up; WaitForExit returns once this pid no longer answers kill(pid, 0)
        /// or the process has been given a different parent.
        /// </summary>
        static int parentPid = 0;
        /// <summary>
        /// The Unix time thirty days after the host started; from then on it ends once the local hour
        /// is 2 to 4.
        /// </summary>
        static long restartAfter = Clock.UnixSeconds() + (60 * 60 * 24 * 30);
        static bool crashing = false;

        [STAThread]
        public static void Main(String[] args) {

            Thread.CurrentThread.Name = "JwsAspStated";

            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(OnUnhandledException);

            parentPid = Syscall.getppid();

            String cfg = Environment.GetEnvironmentVariable("ASP_STATE_CONFIG_FILE", EnvironmentVariableTarget.Process);

            if(string.IsNullOrEmpty(cfg)) {
                Console.WriteLine("jwsState: Please run jws.exe");
                return;
            }

            if(!File.Exists(cfg)) return;

            String pidFile = Path.Combine("/tmp/", "state.pid");

            if(File.Exists(pidFile)) {
                // The old pid is only used when the file is a regular file owned by the effective
                // user; lstat makes a symlink fail. Empty or unparsable content leaves pid at 0,
                // and pids 0 and 1 are never killed.
                if(IsOwnPidFile(pidFile)) {
                    string content = File.ReadAllText(pidFile);
                    int pid = 0;
                    if(!string.IsNullOrEmpty(content)
                       && !int.TryParse(content, out pid)) {
                        pid = 0;
                    }
                    if(pid > 1) {
                        // kill is retried while it is interrupted (EINTR). The half-second sleep
                        // gives the killed process time to exit before its pid file is replaced.
                        while (Syscall.kill(pid, Signum.SIGKILL) == -1 && Stdlib.GetLastError() == Errno.EINTR) {
                            Thread.Sleep(1);
                        }
                        Thread.Sleep(500);
                    }
                }
                try {
                    File.Delete(pidFile);
                } catch {
                }
            }

            if(!File.Exists(cfg))
                return;

            try {
                RemotingConfiguration.Configure(cfg, false);
            } catch {
                return;
            }

            FileStream s;
            try {
                // CreateNew fails if the file exists again by now, for example recreated by
                // another process. s then stays null, so this instance neither writes the file nor
                // deletes it later.
                s = new FileStream(pidFile, FileMode.CreateNew, FileAccess.Write);
            } catch (IOException) {
                s = null;
            }
            if(s != null) {
                byte[] pidData = Encoding.ASCII.GetBytes(Syscall.getpid().ToString());
                try {
                    s.Write(pidData, 0, pidData.Length);
                } catch {
                } finally {
                    s.Close();
                    s.Dispose();
                }
            }

            WaitForExit();

            // Only the pid file this instance wrote is removed; another instance's stays.
            if(s != null) {
                try {
                    File.Delete(pidFile);
                } catch {}
            }
        }

        private static bool IsOwnPidFile(string path) {
            Stat st;
            if(Syscall.lstat(path, out st) != 0)
                return false;
            return (st.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFREG
                   && st.st_uid == Syscall.geteuid();
        }

        static void WaitForExit() {

            UnixSignal interrupt = new UnixSignal(Signum.SIGINT);
            UnixSignal term = new UnixSignal(Signum.SIGTERM);
            UnixSignal usr1 = new UnixSignal(Signum.SIGUSR1);

            UnixSignal[] signals = new UnixSignal[] {
                interrupt, term, usr1

            };

            Thread.Sleep(1000);

            while (true) {
                // A timeout yields an index outside the array, so the parent and deadline checks
                // below run at least every five seconds.
                int index = UnixSignal.WaitAny(signals, 5000);

                if(crashing || Syscall.kill(parentPid, 0) != 0
                   || Syscall.getppid() != parentPid)
                    return;

                if(Clock.UnixSeconds() > restartAfter) {
                    // This uses local time, so hours 2, 3 and 4 end the host. Example: past the
                    // deadline at 03:10 the hour is 3 and it returns, while at 01:59 or 05:00 it
                    // keeps waiting.
                    int hour = DateTime.Now.Hour;
                    if(hour > 1 && hour < 5)
                        return;
                }

                if(index >= 0 && index < signals.Length) {
                    if(interrupt.IsSet || term.IsSet) {
                        interrupt.Reset();
                        term.Reset();
                        return;
                    } else if(usr1.IsSet) {
                        // SIGUSR1 is also the signal the crash handler sends to this process.
                        usr1.Reset();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only terminating exceptions act here: setting crashing and then sending SIGUSR1 to this
        /// process wakes WaitAny, and the loop returns on seeing the flag.
        /// </summary>
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            if(e.IsTerminating) {
                crashing = true;
                Syscall.kill(Syscall.getpid(), Signum.SIGUSR1);
            }
        }
    }
}
