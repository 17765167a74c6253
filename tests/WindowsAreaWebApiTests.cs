using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Shared;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Services;
using LorleVan.Shared.Windows;
using Xunit;

namespace LorleVan.Tests
{
    /// <summary>The windows' jobs that rest on the web API stand-in.</summary>
    [Collection("WebApi")]
    public class WindowsAreaWebApiTests
    {
        private static async Task<ApiClient> SignInAsync()
        {
            Global.ClearSession();
            var result = await Global.LoginInteractivelyAsync(WebApiFixture.Email, WebApiFixture.Password, "");
            Assert.True(result.Success, result.Message);
            return Global.ApiClient;
        }

        [Fact]
        public async Task CoordinationSetupConnectsTheFederationOnceAndRescansItAfterwards()
        {
            var api = await SignInAsync();
            var doc = WindowsAreaTests.Federation();
            var store = new CoordinationProfileBindingStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
            var setup = new CoordinationSetupPresenter(doc, api, store);
            setup.Load();
            Assert.Equal(2, setup.SourceCount);
            Assert.Equal("04  CREATE", setup.Presentation.FinalRailLabel);
            await setup.ConnectAsync("Tower", null, null, null, CancellationToken.None);
            var matrixId = setup.Profile.DefaultMatrixId;
            Assert.NotNull(await api.GetMatrixByIdAsync(matrixId));

            // Opened again, the federation is found connected: the same setup is rescanned and keeps its matrix.
            var again = new CoordinationSetupPresenter(doc, api, store);
            again.Load();
            Assert.Equal(setup.Profile.Id, again.Binding.ProfileId);
            Assert.Equal("04  UPDATE", again.Presentation.FinalRailLabel);
            await again.ConnectAsync(null, null, null, null, CancellationToken.None);
            Assert.Equal(setup.Profile.Id, again.Profile.Id);
            Assert.Equal(matrixId, again.Profile.DefaultMatrixId);
            Assert.True(again.Profile.Revision > setup.Profile.Revision);
            Assert.Single(await api.GetCoordinationModelProfilesAsync(), p => p.Name == "Tower");
        }
    }
}
