using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Galsalia.Tests {
    public class ProgramTests {
        [Fact]
        public void ConnectorModeAnswersInitializeAndRefusesAWrongShape() {
            var workspace = TestSupport.TempFolder();
            using (var process = Process.Start(TestSupport.Start(TestSupport.GalsaliaExe, "--customer-inbox-mcp --workspace \"" + workspace + "\""))) {
                var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
                input.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\",\"capabilities\":{},\"clientInfo\":{\"name\":\"test\",\"version\":\"1\"}}}");
                input.Flush();
                var line = process.StandardOutput.ReadLine();
                Assert.Contains("\"id\":1", line);
                Assert.Contains("serverInfo", line);
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(20000));
            }
            using (var process = Process.Start(TestSupport.Start(TestSupport.GalsaliaExe, "--customer-inbox-mcp"))) {
                var error = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(20000));
                Assert.Equal(1, process.ExitCode);
                Assert.Contains("连接器需要指定一个本地工作区", error);
            }
        }
    }
}
