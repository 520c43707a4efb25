/*
 * Runs the configurator models for Click, PayMe and Ixtano, and the phone keypad model, with no
 * window. The tests check PIN prompts, access checks, the XML files written to World's configs
 * directory, and the settings cached on PluginContext. Each model and its view model are linked by
 * hand before use, and values to save are set on the view model. The host's view manager plays the
 * cashier: it answers PIN prompts with PasswordAnswer and records the prompts and error popups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Clients.Click.Models;
using Clients.Ixtano.Models;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Wpf.Base;
using Plugin.Ixtano.App.Wpf.Enums;
using Plugin.Ixtano.App.Wpf.Models;
using Plugin.Ixtano.App.Wpf.Models.Configs;
using Plugin.Ixtano.App.Wpf.ViewModels.Configs;
using Xunit;
using AppContext = Plugin.Ixtano.PluginContext;

namespace Plugin.Tests
{
    /// <summary>
    /// The configurator and keypad windows are WPF; their models run here without a window (the
    /// validation of the window's text boxes does not).
    /// </summary>
    public class ConfiguratorTests
    {
        // The Click configurator asks for a PIN, then saves click_config.xml and
        // ixtano_plugin_config.xml and refreshes the cached settings.
        [Fact]
        public void ClickConfiguratorSavesAfterPin()
        {
            using var w = new World();
            var model = new ClickConfiguratorModel(w.Host.ViewManager);
            var viewModel = new ClickConfiguratorViewModel();
            ((BaseViewModel)viewModel).Model = model;
            model.ViewModel = viewModel;
            viewModel.ServiceId = 777;
            viewModel.WaitingForPaymentInMinutes = 4;
            var clickFile = Path.Combine(w.ConfigsDirectory, "click_config.xml");
            var pluginFile = Path.Combine(w.ConfigsDirectory, "ixtano_plugin_config.xml");

            // A wrong PIN shows an error popup and saves nothing. A null answer also saves
            // nothing, and shows no popup.
            w.Host.ViewManager.PasswordAnswer = "0000";
            model.ConfigSave();
            w.Host.ViewManager.PasswordAnswer = null;
            model.ConfigSave();

            Assert.Equal(new[] { "Неверный пин-код" }, w.Host.ViewManager.ErrorPopups);
            // Both attempts prompted for a PIN, and click_config.xml still holds the stub's
            // service id, not 777.
            Assert.Equal(2, w.Host.ViewManager.PasswordPrompts.Count);
            Assert.Equal(w.Click.ServiceId, World.Read<ClickConfig>(clickFile).ServiceId);

            // This PIN is accepted. The save then completes asynchronously, so its results are
            // polled.
            w.Host.ViewManager.PasswordAnswer = "1111";
            model.ConfigSave();

            World.WaitFor(() => World.Read<IxtanoPluginConfig>(pluginFile).WaitingForPaymentInMinutes == 4, "the saved settings");
            // The server address stays the stub's base URL while the service id changes to 777.
            Assert.Equal((777, w.Click.BaseUrl), (World.Read<ClickConfig>(clickFile).ServiceId, World.Read<ClickConfig>(clickFile).Server));
            // The cached settings on PluginContext are refreshed separately from the files, so
            // they get their own wait.
            World.WaitFor(() => AppContext.ClickConfig.ServiceId == 777 && AppContext.IxtanoPluginConfig.WaitingForPaymentInMinutes == 4, "the refreshed cache");
        }

        // The PayMe configurator's check of access with right and wrong credentials.
        [Fact]
        public void PayMeConfiguratorChecksAccess()
        {
            using var w = new World();
            var model = new PayMeConfiguratorModel(w.Host.ViewManager);

            // The first check uses the credentials World configured, so it succeeds. The check
            // completes later, hence the wait for Access to leave None.
            model.CheckAccess();
            World.WaitFor(() => model.Access != AccessStatus.None, "the check");
            Assert.Equal(AccessStatus.Success, model.Access);

            model.CashRegisterPassword = "wrong";
            // Changing a credential resets Access to None before any new check runs.
            Assert.Equal(AccessStatus.None, model.Access);
            model.CheckAccess();
            World.WaitFor(() => model.Access != AccessStatus.None, "the check");
            Assert.Equal(AccessStatus.Fail, model.Access);
        }

        // The Ixtano configurator's checks of the menu and organization access, then the save
        // refreshes the cached Ixtano settings and leaves the plug-in's settings alone.
        [Fact]
        public void IxtanoConfiguratorChecksAccessAndSaves()
        {
            using var w = new World();
            var model = new IxtanoConfiguratorModel(w.Host.ViewManager);
            var viewModel = new IxtanoConfiguratorViewModel();
            ((BaseViewModel)viewModel).Model = model;
            model.ViewModel = viewModel;
            Assert.Equal(w.Ixtano.MenuToken, AppContext.IxtanoConfig.MenuToken);

            // These checks complete before returning, so their statuses are asserted without
            // waiting.
            model.MenuItemsCheckAccess();
            model.OrganizationCheckAccess();
            Assert.Equal((AccessStatus.Success, AccessStatus.Success), (model.AccessMenuItems, model.AccessOrganization));

            // With the tokens swapped, each check uses the other endpoint's token, and both fail.
            model.MenuToken = w.Ixtano.OrganizationToken;
            model.OrganizationToken = w.Ixtano.MenuToken;
            model.MenuItemsCheckAccess();
            model.OrganizationCheckAccess();
            Assert.Equal((AccessStatus.Fail, AccessStatus.Fail), (model.AccessMenuItems, model.AccessOrganization));

            w.Host.ViewManager.PasswordAnswer = "1111";
            // The save keeps the swapped menu token. The cache and ixtano_config.xml therefore end
            // up holding the organization token.
            model.ConfigSave();

            World.WaitFor(() => AppContext.IxtanoConfig.MenuToken == w.Ixtano.OrganizationToken, "the refreshed cache");
            Assert.Equal(w.Ixtano.OrganizationToken, World.Read<IxtanoConfig>(Path.Combine(w.ConfigsDirectory, "ixtano_config.xml")).MenuToken);
            // Saving the Ixtano settings leaves the plug-in's payment wait at 1.
            Assert.Equal(1, AppContext.IxtanoPluginConfig.WaitingForPaymentInMinutes);
        }

        // The phone keypad: at most 9 digits, backspace, clear; apply gives 998 and the 9 digits, or
        // nothing.
        [Fact]
        public void PhoneKeypadRules()
        {
            var applied = new List<string>();
            var back = 0;
            var model = new PhoneKeyboardModel("CLICK", "Введите номер", applied.Add, () => back++);
            // On an empty phone there is nothing to erase, yet Apply is allowed and passes an
            // empty string.
            Assert.False(model.CanDoBackspace() || model.CanClear());
            Assert.True(model.CanApply());
            model.Apply();

            // Ten digits are offered, but CanAddNumber turns false after nine, so the final 8 is
            // dropped.
            foreach (var digit in "9012345678")
                if (model.CanAddNumber())
                    model.AddNumber(digit);
            Assert.Equal("901234567", model.Phone);
            Assert.True(model.CanApply());
            // Apply prefixes 998, so 901234567 becomes 998901234567.
            model.Apply();

            model.DoBackspace();
            Assert.Equal("90123456", model.Phone);
            Assert.True(model.CanAddNumber());
            // With eight digits Apply is refused. Only an empty phone or exactly nine digits can
            // be applied.
            Assert.False(model.CanApply());
            model.ClearNumber();
            Assert.Equal("", model.Phone);
            // GoToBack calls the back callback once and applies nothing.
            model.GoToBack();

            Assert.Equal(new[] { "", "998901234567" }, applied);
            Assert.Equal(1, back);
        }
    }
}
