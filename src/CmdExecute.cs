namespace FlashUtility
{
    using System.Diagnostics;

    /// <summary>
    /// Class to execute commands
    /// </summary>
    internal static class CmdExecute
    {
        /// <summary>
        /// Helper function to execute system commands in a new CMD window
        /// </summary>
        /// <param name="cmd">Command to execute</param>
        /// <returns>Command output to STDOUT</returns>
        public static string ExecuteCmd(string cmd)
        {
            ProcessStartInfo psi = new ProcessStartInfo("cmd", cmd);
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;

            using (Process pr = new Process { StartInfo = psi })
            {
                pr.Start();
                // Read all output before WaitForExit, because a child that fills the redirected
                // output pipe would block while this thread waits for it to exit.
                string output = pr.StandardOutput.ReadToEnd();
                pr.WaitForExit();

                return output;
            }
        }
    }
}
