/*
 * Exercises ValvaRo's certificate dialog headlessly. While Host.Run sends the sign-server
 * window-token message that opens the dialog, a background shell waits up to 60 seconds for a
 * visible window whose name is exactly the button text, then clicks 5 pixels inside its corner.
 * Choosing OK must answer result 1 with the test certificate's base64, its serial and the version.
 * Cancelling must answer result 0 with the error text.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ValvaRo.Utils;
using Xunit;

/// <summary>
/// Picking a certificate under Xvfb: the test clicks a button of the certificate dialog as a user
/// would (xdotool).
/// </summary>
public class CertificateDialogTests
{
    static string PickCertificateClicking(string button)
    {
        Task click = Task.Run(() => Process.Start("sh", "-c \"W=$(timeout 60 xdotool search --sync --onlyvisible --name '^" + button + "$' | head -1) && xdotool mousemove --window $W 5 5 click 1\"").WaitForExit());
        string reply = Host.Run(new { messageFromChrome = CONST.MessageSignServerUsingWindowToken, nonce = "n-1" }).Single();
        click.Wait();
        return reply;
    }

    [Fact]
    public void AnswersTheCertificateChosenWithOk()
    {
        string reply = PickCertificateClicking("OK");

        Assert.Contains("\"result\": 1", reply);
        Assert.Contains("\"certbase64\":\"" + Host.CertBase64 + "\",\"certSerial\":\"" + Host.Certificate.SerialNumber + "\",\"vrs\":\"1.0.0\"", reply);
    }

    [Fact]
    public void AnswersAnErrorWhenCancelled()
    {
        string reply = PickCertificateClicking("Cancel");

        Assert.Contains("\"result\": 0", reply);
        Assert.Contains("Bạn chưa chọn chứng thư số!", reply);
    }
}
