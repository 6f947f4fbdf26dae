/*
 * Tests the update check and install against files written into the fixture's update directory,
 * where update.json gives version, notes and installer path. It also runs the shop flow from the
 * e-mail code through an unpaid order to voucher redemption, checking the storage quota along the
 * way.
 */
namespace DalneRix.Tests;

[Collection("server")]
public sealed class UpdateShopTests(ServerFixture s)
{
    [Fact]
    public async Task UpdateIsFoundAndItsSignatureRefused()
    {
        using var a = await Pc.Registered(s.Url);
        File.WriteAllText(Path.Combine(s.UpdateDir, "setup.exe"), "kein echtes Programm");
        // Version 9.1.0 is reported as available with its notes. Installing then stops at the
        // signature check, which the status says only runs on Windows.
        File.WriteAllText(Path.Combine(s.UpdateDir, "update.json"), """{"version":"9.1.0","notes":"Schneller","url":"setup.exe"}""");
        var check = await a.Ok("update/check");
        Assert.True(check["available"]!.GetValue<bool>());
        Assert.Equal("Schneller", (await a.Ok("status"))["update"]!["notes"]!.ToString());

        await a.App.InstallUpdateAsync(CancellationToken.None);
        Assert.Equal("Update auf 9.1.0 nicht installiert: Signaturprüfung nur unter Windows.", (await a.Ok("status"))["updateStatus"]!.ToString());

        // With the app's own version in update.json, the check finds no update and says the app is
        // current.
        File.WriteAllText(Path.Combine(s.UpdateDir, "update.json"), $$"""{"version":"{{Core.Api.AppVersion}}","notes":"","url":"setup.exe"}""");
        check = await a.Ok("update/check");
        Assert.False(check["available"]!.GetValue<bool>());
        Assert.StartsWith("DALNOZO-Transfer ist aktuell", check["status"]!.ToString());
    }

    [Fact]
    public async Task ShopOrderStaysUnpaidAndVouchersRaiseTheQuota()
    {
        using var a = await Pc.Registered(s.Url);
        var products = (await a.Ok("shop/products"))["products"]!.AsArray();
        Assert.NotEmpty(products);
        Assert.True((await a.Refresh())["shop"]!.GetValue<bool>());
        var quota = (await a.Ok("status"))["storage"]!["quota"]!.GetValue<long>();

        var email = $"{Guid.NewGuid():N}@example.org";
        await a.Ok("shop/code", new { email });
        // The verification code is read from the fixture's console output: the last line
        // containing the e-mail, then the text after ": ".
        var code = s.Console.ToString().Split('\n').Last(l => l.Contains(email)).Split(": ")[1].Trim();
        // This sends a code sure to differ from the real one, 111111 if the real code is 000000
        // and 000000 otherwise. It must get 400.
        Assert.Equal(400, (await a.Call("shop/verify", new { email, code = "000000" == code ? "111111" : "000000" })).Status);
        await a.Ok("shop/verify", new { email, code });
        var order = await a.Ok("shop/order", new
        {
            product = products[0]!["id"]!.ToString(), period = "monat", priceCents = "299", firstName = "Erika",
            lastName = "Muster", company = "", street = "Weg 1", zip = "12345", city = "Berlin", email, consent = "true"
        });
        // The order stays unpaid, and the quota does not change.
        Assert.Equal("unpaid", order["status"]!.ToString());
        Assert.Equal(quota, (await a.Refresh())["storage"]!["quota"]!.GetValue<long>());

        var (status, json) = await a.Call("redeem", new { code = "GIBTSNICHT" });
        Assert.Equal((400, "Dieser Gutscheincode ist nicht gültig."), (status, json["error"]!.ToString()));
        var voucher = Guid.NewGuid().ToString("N");
        s.Server.AddVoucher(voucher, 50L << 20, 30);
        // 50L << 20 is 52,428,800 bytes. The response reports 50 added, and the quota grows by
        // exactly that byte count.
        Assert.Equal(50, (await a.Ok("redeem", new { code = voucher }))["added"]!.GetValue<double>());
        Assert.Equal(quota + (50L << 20), (await a.Refresh())["storage"]!["quota"]!.GetValue<long>());
    }
}
