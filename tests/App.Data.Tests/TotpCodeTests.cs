/*
 * Checks that TOTP accounts pass correctly between QR images, otpauth links and migration links.
 * An image from Images goes through CodeCaptureService.FromBytesAsync, and TotpScanFlow.Interpret
 * turns the scan result into a step whose kind says whether an account, a migration import or a
 * message follows. Migration payloads are assembled by hand from protobuf field bytes and read
 * back by GoogleAuthenticatorMigrationService. The export test reaches the private QR render by
 * reflection and decodes the PNG it returns.
 */
using System.Reflection;
using System.Text;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Scanning;
using jalsaTix.ItemDataLib.Totp;
using jalsaTix.Services;
using jalsaTix.Services.CardsTotp;
using jalsaTix.ViewModels;
using Microsoft.Maui.Controls;
using Xunit;
using ZXing;

namespace App.Data.Tests;

/// <summary>Jobs 30, 31 and 34: TOTP accounts in and out of QR codes and Google Authenticator links.</summary>
public class TotpCodeTests
{
    /// <summary>
    /// Raw key bytes for the hand-built migration payloads; the migration test expects them back as
    /// the base32 text in the trailing comment.
    /// </summary>
    private static readonly byte[] Secret = [.. "Hello!"u8, 0xDE, 0xAD, 0xBE, 0xEF]; // JBSWY3DPEHPK3PXP

    [Fact]
    public async Task TotpQrImageFile_GivesTheAccountToAdd()
    {
        // The link sets digits=8 but gives no algorithm or period, so the expected account carries
        // SHA1 and 30 seconds for the missing keys, and the escaped %40 must come back as @ in the
        // account name.
        var png = Images.Code(BarcodeFormat.QR_CODE,
            "otpauth://totp/ACME:alice%40example.com?secret=JBFHX9CSUMMI2IFV&issuer=ACME&digits=8", 300, 300);

        // TotpScanPage / TotpFormView: CodeCaptureService.FromFileAsync reads the picked file, then this.
        var scanned = await CodeCaptureService.FromBytesAsync(png, CodeScanTarget.Totp);
        // fromClipboard is false because the text came from a decoded image, not from a paste.
        var step = TotpScanFlow.Interpret(scanned, fromClipboard: false);

        Assert.Equal(TotpScanStepKind.Account, step.Kind);
        Assert.Equal(new TotpAccountData("ACME", "alice@example.com", "JBFHX9CSUMMI2IFV",
            new TotpParameters(TotpAlgorithm.Sha1, 8, 30)), step.Account);
    }

    /// <summary>
    /// Each case pairs an input with a capture status and a step kind. Text bytes fail to decode as
    /// an image, and a blank or EAN-13 image gives NotFound for the Totp target. A found QR that
    /// holds a web link or an hotp link still ends in a message, not an account.
    /// </summary>
    [Theory]
    [InlineData("not an image", CodeSourceStatus.Unreadable, TotpScanStepKind.Message)]
    [InlineData("blank", CodeSourceStatus.NotFound, TotpScanStepKind.Message)]
    [InlineData("ean13", CodeSourceStatus.NotFound, TotpScanStepKind.Message)]
    [InlineData("https://example.com/", CodeSourceStatus.Found, TotpScanStepKind.Message)]
    [InlineData("otpauth://hotp/x?secret=JBSWY3DP&counter=1", CodeSourceStatus.Found, TotpScanStepKind.Message)]
    [InlineData("otpauth-migration://offline?data=CjEKCkhlbGxv", CodeSourceStatus.Found, TotpScanStepKind.Migration)]
    public async Task TotpScan_OtherImagesAndCodes(string image, CodeSourceStatus status, TotpScanStepKind kind)
    {
        // The label picks how the bytes are built, and any other label is itself the text put into
        // the QR code.
        var bytes = image switch
        {
            "not an image" => Encoding.UTF8.GetBytes(image),
            "blank" => Images.Blank(200, 200),
            "ean13" => Images.Code(BarcodeFormat.EAN_13, "4006381333931", 400, 160),
            _ => Images.Code(BarcodeFormat.QR_CODE, image, 300, 300),
        };
        var scanned = await CodeCaptureService.FromBytesAsync(bytes, CodeScanTarget.Totp);
        Assert.Equal(status, scanned.Status);
        var step = TotpScanFlow.Interpret(scanned, fromClipboard: false);
        Assert.Equal(kind, step.Kind);
        // A Message step must carry text, and an Account or Migration step must leave its message
        // null or empty.
        Assert.Equal(kind == TotpScanStepKind.Message, !string.IsNullOrEmpty(step.Message));
    }

    // otpauth-migration payload (protobuf), written by hand: lengths and values stay below 128.
    private static byte[] Bytes(int field, byte[] value) => [(byte)(field << 3 | 2), (byte)value.Length, .. value];
    /// <summary>
    /// One byte for the tag and one for the value, so Varint only holds values below 128. Example:
    /// field 5 with value 42 gives 0x28, 0x2A.
    /// </summary>
    private static byte[] Varint(int field, int value) => [(byte)(field << 3), (byte)value];

    /// <summary>
    /// One OTP entry, with fields 1 to 6 for secret, name, issuer, algorithm, digits and type. The
    /// assertions below show how the numbers read: algorithm 1 is SHA1 and 2 is SHA256, digits 1 is
    /// 6 and 2 is 8, and type 1 entries are left out.
    /// </summary>
    private static byte[] Otp(byte[] secret, string name, string issuer, int algorithm, int digits, int type) =>
        [.. Bytes(1, secret), .. Bytes(2, Encoding.UTF8.GetBytes(name)), .. Bytes(3, Encoding.UTF8.GetBytes(issuer)),
         .. Varint(4, algorithm), .. Varint(5, digits), .. Varint(6, type)];

    /// <summary>
    /// Each entry becomes field 1 of the outer message, followed by fixed fields 2 to 5. The bytes
    /// are base64-encoded and then URL-escaped so that +, / and = survive as a query value.
    /// </summary>
    private static string MigrationLink(params byte[][] otps) =>
        "otpauth-migration://offline?data=" + Uri.EscapeDataString(Convert.ToBase64String(
            [.. otps.SelectMany(o => Bytes(1, o)), .. Varint(2, 1), .. Varint(3, 1), .. Varint(4, 0), .. Varint(5, 42)]));

    [Fact]
    public void GoogleMigrationLink_ListsItsTotpAccounts()
    {
        // Three entries go in, and the last one has type 1, so only two are expected back.
        var link = MigrationLink(
            Otp(Secret, "alice@example.com", "ACME", algorithm: 1, digits: 1, type: 2),
            Otp([1, 2, 3, 4, 5], "Bank: bob", "", algorithm: 2, digits: 2, type: 2),
            Otp([9, 9, 9, 9, 9], "counter", "HOTP Inc", algorithm: 1, digits: 1, type: 1));

        // The link as pasted or scanned goes through the same interpretation, then to ImportTOTPPage's list.
        var step = TotpScanFlow.Interpret(new CodeSourceResult(CodeSourceStatus.Found, [], link), fromClipboard: true);
        Assert.Equal(TotpScanStepKind.Migration, step.Kind);
        // The ! relies on a Migration step carrying its link, which the kind check above
        // establishes.
        var parsed = GoogleAuthenticatorMigrationService.ParseMigrationUri(step.MigrationUri!);

        Assert.True(parsed.Success);
        // The second name has an empty issuer, so the text before the colon becomes the issuer and
        // the text after it the account. The type 1 entry is missing from the list.
        Assert.Equal(
            [("ACME", "alice@example.com", "JBFHX9CSUMMI2IFV", "SHA1", 6), ("Bank", "bob", "AEBAGBAF", "SHA256", 8)],
            parsed.Entries.Select(e => (e.Issuer, e.Account, e.Secret, e.Algorithm, e.Digits)));
    }

    /// <summary>
    /// Every case must produce a message. The inputs are a non-migration link, a link without data,
    /// data that is not base64, a payload with only an HOTP entry, and a field that claims 0x40
    /// (64) bytes but is followed by only two.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/")]
    [InlineData("otpauth-migration://offline")]
    [InlineData("otpauth-migration://offline?data=@@@@")]
    [InlineData("hotp-only")]
    [InlineData("truncated")]
    public void GoogleMigrationLink_Refusals_GiveAMessage(string link)
    {
        link = link switch
        {
            "hotp-only" => MigrationLink(Otp(Secret, "counter", "HOTP Inc", 1, 1, type: 1)),
            "truncated" => "otpauth-migration://offline?data=" + Uri.EscapeDataString(Convert.ToBase64String([0x0A, 0x40, 0x0A, 0x02])),
            _ => link,
        };
        // StartMigrationImport returns the refusal text, and a new ContentPage goes in as its page
        // argument.
        Assert.False(string.IsNullOrEmpty(TotpScanFlow.StartMigrationImport(new ContentPage(), link)));
    }

    [Fact]
    public async Task TotpExport_QrHoldsTheAccountsLink()
    {
        // The secret is typed in lower case with spaces, and the expected link carries it in upper
        // case without spaces.
        var row = new TotpRowViewModel(new TOTPItem
        {
            Issuer = "ACME", Text = "alice@example.com", Secret = "jbsw y3dp ehpk 3pxp",
            Algorithm = "SHA256", Digits = 8, Period = 60,
        }, default(TotpRowPresentation));

        // TotpExportService.ExportAsync renders after its confirmation and PIN dialogs; the render itself:
        var render = typeof(TotpExportService).GetMethod("RenderQrAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Invoke returns object, so the result is cast to the method's task type before it is
        // awaited; the dialogs of ExportAsync are never reached.
        var png = await (Task<byte[]?>)render.Invoke(null, [new ContentPage(), row])!;

        // Assert.Single requires that exactly one code is decoded from the rendered PNG.
        var decoded = Assert.Single(await new CodeImageDecoder().DecodeImageAsync(png!, CodeScanTarget.Totp, default));
        // The values that differ from the defaults (SHA256, 8 digits, 60 seconds) are all written
        // into the link, and @ is escaped as %40.
        Assert.Equal("otpauth://totp/ACME:alice%40example.com?secret=JBFHX9CSUMMI2IFV&issuer=ACME&algorithm=SHA256&digits=8&period=60",
            decoded.Text);
    }
}
