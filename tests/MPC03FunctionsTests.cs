/*
 * Drives the MPC03 write and read jobs and USBFunctions.Find, closing each dialog the jobs open.
 * Answering runs a job on the calling thread while a 50 ms Windows Forms timer sets a DialogResult
 * on each open form and records its caption. The first form in a test gets firstAnswer and every
 * later one gets OK. Tests then check return values and that caption list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SCProgrammerDotNetHelpers.MPC03;
using SCProgrammerDotNetHelpers.USB;
using Xunit;

namespace SCProgrammerDotNetHelpers.Tests
{
    //Runs the MPC03 jobs on the stand-in board (stubs/), answering each message box
    public class MPC03FunctionsTests : IDisposable
    {
        private readonly List<string> captions = new List<string>();
        private DialogResult firstAnswer = DialogResult.OK;

        private T Answering<T>(Func<T> job)
        {
            // This timer ticks through the calling thread's message loop, so it fires while a
            // modal form shown by the job is pumping messages.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        // captions is checked before Add, so only the first form seen gets
                        // firstAnswer; if two forms are open at one tick, the second gets OK.
                        box.DialogResult = captions.Count == 0 ? firstAnswer : DialogResult.OK;
                        captions.Add(box.Text);
                    }
                };
                timer.Start();
                return job();
            }
        }

        private static byte[] Block(int length = 512)
        {
            byte[] data = new byte[length];
            // Seed 3 gives the same bytes on every run.
            new Random(3).NextBytes(data);
            return data;
        }

        public void Dispose()
        {
            // Clears the variable after every test so the unplugged case does not carry over into
            // other tests.
            Environment.SetEnvironmentVariable("MPC03_UNPLUGGED", null);
        }

        [Fact]
        public void WriteBLKFileProgramsTheBoard()
        {
            byte[] data = Block();
            Assert.Equal(0, Answering(() => new MPC03Functions().WriteBLKFile(ref data)));
            Assert.Equal("Write Command", captions.Last());
        }

        [Fact]
        public void WriteBLKFileGivesUpOnAPacketTheBoardDoesNotAcknowledge()
        {
            //The board takes 512 bytes and leaves the packet after them unanswered
            byte[] data = Block(520);
            int result = 0;
            // Running on a background thread lets Join time out if the job hangs, instead of
            // blocking the test run.
            System.Threading.Thread job = new System.Threading.Thread(() => result = Answering(() => new MPC03Functions().WriteBLKFile(ref data))) { IsBackground = true };
            job.Start();
            Assert.True(job.Join(TimeSpan.FromSeconds(30)), "WriteBLKFile hung");
            Assert.Equal(1, result);
            Assert.Equal("Write Error", captions.Last());
        }

        [Fact]
        public void ReadBLKFileReturnsWhatWasWritten()
        {
            byte[] data = Block();
            IMPC03Functions mpc03 = new MPC03Functions();
            Answering(() => mpc03.WriteBLKFile(ref data));
            Assert.Equal(data, Answering(() => mpc03.ReadBLKFile()));
            Assert.Equal("Read Command", captions.Last());
        }

        [Fact]
        public void CancelAtThePromptStopsBothJobs()
        {
            byte[] data = Block();
            firstAnswer = DialogResult.Cancel;
            Assert.Equal(1, Answering(() => new MPC03Functions().WriteBLKFile(ref data)));
            // Emptying captions makes the read job's first form count as the first again, so it
            // also gets Cancel.
            captions.Clear();
            Assert.Empty(Answering(() => new MPC03Functions().ReadBLKFile()));
        }

        [Fact]
        public void UnpluggedBoardFailsBothJobs()
        {
            byte[] data = Block();
            Environment.SetEnvironmentVariable("MPC03_UNPLUGGED", "1");
            Assert.Equal(1, Answering(() => new MPC03Functions().WriteBLKFile(ref data)));
            // One prompt answered OK, then three write errors before the job returns 1.
            Assert.Equal(new[] { "Program MPC03", "Write Error", "Write Error", "Write Error" }, captions);
            Assert.Empty(Answering(() => new MPC03Functions().ReadBLKFile()));
        }

        [Fact]
        public void FindIgnoresOtherDevices()
        {
            USBFunctions usb = new USBFunctions();
            Assert.True(usb.Find(0x107C, 0x0003));
            usb.TerminateUSBThread();
            Assert.False(usb.Find(0x1234, 0x0003));
        }
    }
}
