/*
 * Drives the Kost Kassa and Kaspi POS settings of a signed-in MainViewModel against the test
 * server, checking what is validated, what the server stores and what a later window reads back.
 * Shared venue state is changed and read only under Venue.Gate.
 */
using RennoDex.Stubs;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows.Tests;

public class SettingsTests : StubTest
{
    [Fact]
    public async Task KostKassaSettingsAreSavedForTheRegisterAndTestedAgainstKostKassa()
    {
        using var viewModel = await SignedInAsync();
        // Right after sign-in the Kost Kassa fields are already filled from the server: its HTTPS
        // base URL, cashbox "1" and enabled.
        Assert.Equal((Server.HttpsBaseUrl, "1", true), (viewModel.KostKassaBaseUrl, viewModel.KostKassaCashboxId, viewModel.KostKassaEnabled));

        // The cashbox gets a new token: the register's saved one is now refused by Kost Kassa.
        lock (Venue.Gate) Venue.KostKassa.Token = "kk-new-token";
        // The register still holds the old token here, so the server's refusal text comes back as
        // an error message.
        await viewModel.TestKostKassaAsync();
        Assert.True(viewModel.MessageIsError);
        Assert.Equal("Неверный токен", viewModel.Message);

        viewModel.KostKassaToken = "kk-new-token";
        viewModel.KostKassaAllowNonFiscal = true;
        await viewModel.SaveKostKassaSettingsAsync();
        Assert.Equal("Настройки Кост Касса сохранены", viewModel.Message);
        // Saving is keyed by register: the token and the non-fiscal flag end up under "reg-1" in
        // the server's FiscalSettings.
        lock (Venue.Gate) Assert.Equal(("kk-new-token", true), (Venue.FiscalSettings["reg-1"].Token, Venue.FiscalSettings["reg-1"].AllowNonFiscal));

        // The second test passes only because the newly saved token is now the one used.
        await viewModel.TestKostKassaAsync();
        Assert.False(viewModel.MessageIsError);
        Assert.Equal("Кост Касса на связи, касса 1", viewModel.Message);
    }

    [Fact]
    public async Task PlainHttpAddressesAreRefusedAndTheKaspiSettingsAreKept()
    {
        using (var viewModel = await SignedInAsync())
        {
            viewModel.KostKassaBaseUrl = "http://kost-kassa.test";
            viewModel.KostKassaToken = "kk-demo-token";
            await viewModel.SaveKostKassaSettingsAsync();
            Assert.Equal("Укажите HTTPS-адрес Кост Касса", viewModel.Message);
            lock (Venue.Gate) Assert.Empty(Venue.FiscalSettings);

            viewModel.KaspiHost = "http://kaspi-pos.test";
            await viewModel.SaveKaspiSettingsAsync();
            Assert.True(viewModel.MessageIsError);
            Assert.Equal("Kaspi Smart POS подключается только по HTTPS", viewModel.Message);

            // A bare host with no scheme is accepted and saved together with the port.
            viewModel.KaspiHost = "kaspi-pos.test";
            viewModel.KaspiPort = 8443;
            await viewModel.SaveKaspiSettingsAsync();
            Assert.Equal("Настройки Kaspi POS сохранены", viewModel.Message);
        }

        // A new window shows the saved terminal settings.
        using var next = await SignedInAsync();
        Assert.Equal(("kaspi-pos.test", 8443), (next.KaspiHost, next.KaspiPort));
    }
}
