using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public string KostKassaToken { private get; set; } = "";

    public Task SaveKaspiSettingsAsync() => throw new NotImplementedException("Issue 14: Kaspi Smart POS and Kost Kassa settings");
    public Task RegisterKaspiPosAsync() => throw new NotImplementedException("Issue 14: Kaspi Smart POS and Kost Kassa settings");
    public Task TestKaspiPosAsync() => throw new NotImplementedException("Issue 14: Kaspi Smart POS and Kost Kassa settings");
    public Task SaveKostKassaSettingsAsync() => throw new NotImplementedException("Issue 14: Kaspi Smart POS and Kost Kassa settings");
    public Task TestKostKassaAsync() => throw new NotImplementedException("Issue 14: Kaspi Smart POS and Kost Kassa settings");
}
