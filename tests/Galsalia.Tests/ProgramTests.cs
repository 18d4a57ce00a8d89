using System.Diagnostics;
using Xunit;

namespace Galsalia.Tests {
    public class ProgramTests {
        /// <summary>Main hands any start naming the connector to it, which refuses a wrong argument shape
        /// on stderr with exit code 1 before any window (the working connector: AssistantTests).</summary>
        [Fact]
        public void ConnectorStartWithAWrongShapeExitsOneWithTheMessage() {
            using (var process = Process.Start(TestSupport.Start(TestSupport.GalsaliaExe, "--customer-inbox-mcp"))) {
                var error = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(20000));
                Assert.Equal(1, process.ExitCode);
                Assert.Contains("连接器需要指定一个本地工作区", error);
            }
        }
    }
}
