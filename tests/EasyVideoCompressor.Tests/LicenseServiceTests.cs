using EasyVideoCompressor.Licensing;
using Xunit;

namespace EasyVideoCompressor.Tests
{
    /// <summary>
    /// The licensing library is not shipped: the licence check must hold without it.
    /// </summary>
    public class LicenseServiceTests
    {
        [Fact]
        public void WithoutLibraryRunsUnregisteredAndExpired()
        {
            // Init reports failure and records why the library could not load.
            Assert.False(LicenseService.Init());
            Assert.False(LicenseService.IsRegistered);
            // Without the library the trial counts as expired, so the nag shows.
            Assert.True(LicenseService.IsTrialExpired);
            Assert.True(LicenseService.ShouldNagUnregistered);
            Assert.False(string.IsNullOrEmpty(LicenseService.LoadError));
        }

        [Fact]
        public async System.Threading.Tasks.Task ActivationFailsWithAReason()
        {
            // Activation can only fail here, and it reports an error string instead of throwing.
            string Error = await LicenseService.ActivateAsync("Name", "name@example.com", "ABCD-EFGH-JKLM-NPQR");
            Assert.False(string.IsNullOrEmpty(Error));
            Assert.False(LicenseService.IsRegistered);
        }

        [Fact]
        public void ResetRaisesChanged()
        {
            int Count = 0;
            System.Action Handler = () => Count++;
            LicenseService.Changed += Handler;
            // Removed in finally so the static event does not keep the handler across tests.
            try { LicenseService.Reset(); }
            finally { LicenseService.Changed -= Handler; }
            Assert.Equal(1, Count);
        }
    }
}
