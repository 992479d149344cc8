using RennoDex.Stubs;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows.Tests;

public class HallTests : StubTest
{
    [Fact]
    public async Task SavedHallAndTableAppearInTheBootstrap()
    {
        using var viewModel = await SignedInAsync();
        viewModel.HallName = "Терраса";
        await viewModel.SaveHallAsync();
        var hall = Assert.Single(viewModel.Halls, item => item.Name == "Терраса");
        // The new hall takes the signed-in location, and the name field is cleared after saving.
        Assert.Equal(("loc-1", "Зал добавлен", ""), (hall.LocationId, viewModel.Message, viewModel.HallName));

        viewModel.TableHallId = hall.Id;
        viewModel.TableName = "Стол 10";
        viewModel.TableSeats = 4;
        await viewModel.SaveTableAsync();
        var table = Assert.Single(viewModel.Tables, item => item.Name == "Стол 10");
        Assert.Equal((hall.Id, 4, "Стол добавлен"), (table.HallId, table.Seats, viewModel.Message));
        // The venue starts with three tables, so the new one makes four.
        Assert.Equal(4, Venue.Tables.Count);
    }

    [Fact]
    public async Task EmptyNameOrNoSeatsIsRefusedBeforeAnyCall()
    {
        using var viewModel = await SignedInAsync();
        viewModel.HallName = "  ";
        // A name of only spaces counts as empty.
        await viewModel.SaveHallAsync();
        Assert.True(viewModel.MessageIsError);
        Assert.Equal("Укажите название зала", viewModel.Message);

        viewModel.TableHallId = "hall-1";
        viewModel.TableName = "Стол 10";
        viewModel.TableSeats = 0;
        await viewModel.SaveTableAsync();
        Assert.Equal("Количество мест должно быть не меньше 1", viewModel.Message);
        // Both refusals happen before any call, so the venue keeps its one hall and three tables.
        Assert.Single(Venue.Halls);
        Assert.Equal(3, Venue.Tables.Count);
    }
}
