namespace Telvovio.MSOffice.Interop.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Telvovio.DocConv.Common;
    using Telvovio.ToPDF.Support;
    using Xunit;

    /// <summary>
    /// The rules the plug-in's jobs rest on.
    /// </summary>
    public class SupportTests
    {
        [Fact]
        public void CallWithTimeout_ends_a_late_action_in_a_timeout_and_rethrows_the_actions_own_error()
        {
            Assert.Throws<TimeoutException>(() => GProcessCommon.CallWithTimeout(() => Thread.Sleep(10000), 100, null));
            Assert.Throws<InvalidOperationException>(() => GProcessCommon.CallWithTimeout(() => throw new InvalidOperationException(), 10000, null));
        }

        [Fact]
        public void DoActionWithRetry_retries_a_listed_message_up_to_the_count_and_throws_another_at_once()
        {
            string[] retryWhen = { "0x8001010A" };
            int calls = 0;
            GDCCommon.DoActionWithRetry(() => { if (++calls == 1) throw new Exception("busy 0x8001010A"); }, TimeSpan.Zero, null, 3, retryWhen);
            Assert.Equal(2, calls);

            calls = 0;
            Assert.Throws<TimeoutException>(() => GDCCommon.DoActionWithRetry(() => { calls++; throw new TimeoutException("busy 0x8001010A"); }, TimeSpan.Zero, null, 3, retryWhen));
            Assert.Equal(3, calls);

            calls = 0;
            Assert.Throws<InvalidOperationException>(() => GDCCommon.DoActionWithRetry(() => { calls++; throw new InvalidOperationException("other"); }, TimeSpan.Zero, null, 3, retryWhen));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void CheckPdfCreated_takes_a_pdf_and_refuses_another_file()
        {
            string pdf = Path.GetTempFileName();
            string other = Path.GetTempFileName();
            File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj\n<< >>\nendobj\n%%EOF\n");
            File.WriteAllText(other, "%PDF-1.4\n1 0 obj\n");
            Assert.True(GSupportCommon.CheckPdfCreated(pdf, 0, DateTime.Now, null));
            Assert.False(GSupportCommon.CheckPdfCreated(other, 0, DateTime.Now, null));
            File.Delete(pdf);
            File.Delete(other);
        }

        [Fact]
        public void SystemInformation_finds_only_the_installed_version()
        {
            GSystemInformation information = new GSystemInformation(new GDocConvLog());
            Assert.True(information.IsOfficeProductInstalled(OfficeProduct.Word, out string version));
            Assert.Equal("16.0", version);
            Assert.False(information.IsOfficeProductInstalled(OfficeProduct.Excel, new[] { 12, 14 }, out version));
            Assert.Equal("", version);
        }

        [Fact]
        public void ProcessPool_hands_out_no_instance_in_use_and_drops_a_released_one()
        {
            List<GApplicationProcess<object>> disposed = new List<GApplicationProcess<object>>();
            GProcessPool<object> pool = new GProcessPool<object>(
                () => new GApplicationProcess<object>(Process.GetCurrentProcess(), new object()),
                (process, log) => disposed.Add(process));
            GApplicationProcess<object> inUse = pool.GetProcess(true);
            GApplicationProcess<object> free = pool.GetProcess(false);
            Assert.NotSame(inUse, free);
            Assert.Same(free, pool.GetProcess(false));

            free.Application = null;
            Assert.NotSame(free, pool.GetProcess(false));
            Assert.Equal(new[] { free }, disposed);
        }
    }
}
