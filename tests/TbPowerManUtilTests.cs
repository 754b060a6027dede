/*
 * Checks that Win32 error 2 maps to WinRestartPendingException, 50 to
 * TbPowerManControllerNotSupportedException, and any other code, such as 5, to a Win32Exception
 * carrying that code.
 */
using System.ComponentModel;
using Xunit;

namespace Spycheck.Tests
{
    public class TbPowerManUtilTests
    {
        [Fact]
        public void DriverErrorsBecomeTheExceptionsTheProgramCatches()
        {
            Assert.IsType<WinRestartPendingException>(TbPowerManUtil.ErrorToException(2));
            Assert.IsType<TbPowerManControllerNotSupportedException>(TbPowerManUtil.ErrorToException(50));
            Win32Exception other = Assert.IsType<Win32Exception>(TbPowerManUtil.ErrorToException(5));
            Assert.Equal(5, other.NativeErrorCode);
        }
    }
}
