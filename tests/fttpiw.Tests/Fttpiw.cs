using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace fttpiw.Tests
{
    /// <summary>
    /// Runs the built fttpiw in a temporary folder of its own, with the stand-in's chip file there.
    /// </summary>
    internal class Fttpiw
    {
        /// <summary>
        /// Each instance gets a fresh folder, so instances never share a chip file or an ini file.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("fttpiw").FullName;
        public string Pins = null;
        public string Output;

        private string ChipFile => Path.Combine(this.Dir, "chip.bin");

        /// <summary>
        /// Writes bytes into the chip file at an offset from 0x3F00, e.g. 0xC0 for the signature.
        /// </summary>
        public void PatchChip(int offset, params byte[] bytes)
        {
            byte[] chip = File.ReadAllBytes(this.ChipFile);
            bytes.CopyTo(chip, offset);
            File.WriteAllBytes(this.ChipFile, chip);
        }

        public string WriteFile(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(this.Dir, name), lines);
            return name;
        }

        public int Run(params string[] args) => this.Start(false, args);

        /// <summary>
        /// Runs under a pseudo-terminal and types a key when the program asks for one.
        /// </summary>
        public int RunInTerminal(params string[] args) => this.Start(true, args);

        private int Start(bool terminal, string[] args)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "fttpiw.dll");
            // script -q -e -c runs the joined command line in a pseudo-terminal and returns the
            // child's exit code; the output file /dev/null discards its typescript.
            var psi = terminal
                ? new ProcessStartInfo("script", new[] { "-qec", "dotnet " + dll + " " + string.Join(" ", args), "/dev/null" })
                : new ProcessStartInfo("dotnet", new[] { dll }.Concat(args));
            psi.WorkingDirectory = this.Dir;
            psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.Environment["FTD2XX_STUB_CHIP"] = this.ChipFile;
            psi.Environment.Remove("FTD2XX_STUB_PINS");
            if (this.Pins != null)
                psi.Environment["FTD2XX_STUB_PINS"] = this.Pins;

            var output = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (s, e) =>
                {
                    lock (output)
                        output.AppendLine(e.Data);
                    // Typing one key answers the pause so the child can exit rather than wait
                    // until the 60-second limit.
                    if (terminal && e.Data != null && e.Data.Contains("Press any key."))
                    {
                        p.StandardInput.Write('x');
                        p.StandardInput.Flush();
                    }
                };
                p.ErrorDataReceived += (s, e) =>
                {
                    lock (output)
                        output.AppendLine(e.Data);
                };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(60000))
                    p.Kill(true);
                // The untimed WaitForExit also waits for the asynchronous output handlers to
                // finish, so Output is complete when it is read.
                p.WaitForExit();
                this.Output = output.ToString();
                return p.ExitCode;
            }
        }
    }
}
