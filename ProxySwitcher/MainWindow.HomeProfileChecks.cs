/*
 * Drives a real MainWindow through scripted user actions against a temporary profile store,
 * checking the home profile picker, country search, route map, protocol and credential rules, and
 * profile switching with unsaved drafts. Each step sets controls, lets the dispatcher catch up,
 * then compares on-screen state with what ProfileStore reads back from disk, throwing
 * InvalidOperationException at the first mismatch. The steps share one window and one store and
 * build on each other: the country saved by the search loop, the restored "DE" and the first
 * profile's id are all relied on later, so they cannot be reordered freely. The anonymous result
 * is returned only after every check has passed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow
{
    /// <summary>
    /// Because it awaits Dispatcher.Yield and creates and shows a WPF window, this has to run on a
    /// UI thread with a running dispatcher. Any failed check ends the run with an exception, so the
    /// caller never sees a partial result.
    /// </summary>
    private static async Task<object> RunHomeProfileChecksAsync(string directory)
    {
        // The "N" format gives 32 hex digits without hyphens, so each run gets a fresh store
        // directory that holds no profiles from earlier runs.
        var store = new ProfileStore(Path.Combine(directory, "country-profiles-" + Guid.NewGuid().ToString("N")));
        // Single() throws unless the fresh store loads exactly one profile. Checks up to the
        // second Save further down rely on that single-profile state.
        var profile = store.Load().Profiles.Single();
        profile.Host = "proxy.example";
        profile.CountryCode = "NL";
        store.Save(profile);
        // The object initializer swaps in the temporary store before LoadProfiles runs, so the
        // window never reads any other profiles.
        var window = new MainWindow(false, () => Task.CompletedTask, null)
        {
            _profiles = store
        };
        if (!window.LoadProfiles())
            throw new InvalidOperationException("Изолированный профиль стран не загружен.");
        window.Show();
        window.UpdateLayout();
        var selected = window.HomeProfileInput.SelectedItem as ProfileChoice;
        // The property pattern requires both a non-null Flag and the country name for "NL", which
        // was saved a few lines above.
        if (selected is not { Flag: not null, CountryName: "Нидерланды" })
            throw new InvalidOperationException("Домашний выбор не показал страну и PNG-флаг исходного профиля.");
        // The host written to the profile must not appear anywhere in the home page's visible
        // text.
        if (ReadVisibleText(window.HomePage).Contains(window._profile.Host, StringComparison.Ordinal))
            throw new InvalidOperationException("Главная страница показывает endpoint вместо простого выбора профиля.");

        window.ProxiesNav.IsChecked = true;
        window.UpdateLayout();
        // Forces the ComboBox template to exist so its named part can be found on the next line.
        window.CountryInput.ApplyTemplate();
        // The editable ComboBox has no public text editor, so typing is simulated on the
        // template's PART_EditableTextBox; the reference goes stale and is looked up again after
        // each save and after returning to the page.
        var countryEditor = (TextBox)window.CountryInput.Template.FindName("PART_EditableTextBox", window.CountryInput);
        // Each pair is a search query and the country code it must lead to. Latin, Cyrillic, code
        // and lowercase-prefix queries are mixed. The saved code goes GB, DE, NL, DE, so every
        // save changes the file, and "DE" is what is stored once the loop ends.
        var expectations = new[] { ("united", "GB"), ("Герман", "DE"), ("NL", "NL"), ("germ", "DE") };
        for (var index = 0; index < expectations.Length; index++)
        {
            var (text, expected) = expectations[index];
            // Snapshot of profiles.json taken before typing. It is compared after the selection to
            // prove that searching and picking change nothing on disk until Save is clicked.
            var bytes = File.ReadAllBytes(Path.Combine(store.DirectoryPath, "profiles.json"));
            countryEditor.Text = text;
            // Lets queued dispatcher work at Background priority, such as filtering, run before
            // the filtered view is inspected.
            await Dispatcher.Yield(DispatcherPriority.Background);
            // The filtered view must contain the expected country and be strictly smaller than the
            // full catalog. Otherwise the query did not filter.
            if (!window._countriesView.Cast<CountryInfo>().Any(x => x.Code == expected) ||
                window._countriesView.Count >= CountryCatalog.All.Count)
                throw new InvalidOperationException("Поиск страны не отфильтровал список: " + text);
            var target = window.CountryInput.Items.Cast<CountryInfo>().Single(x => x.Code == expected);
            window.CountryInput.IsDropDownOpen = true;
            window.UpdateLayout();
            await Dispatcher.Yield(DispatcherPriority.Background);
            // ContainerFromItem yields null until the drop-down has generated containers, which is
            // why the list is opened, laid out and yielded first.
            var targetItem = (ComboBoxItem)window.CountryInput.ItemContainerGenerator.ContainerFromItem(target);
            if (targetItem == null)
                throw new InvalidOperationException("Пункт страны не создан для выбора.");
            // The "united" query goes through the keyboard path: Down then Enter raised as KeyDown
            // events on the ComboBox. The check below then requires that this lands on GB. The
            // other queries set IsSelected on the generated item container directly.
            if (text == "united")
                foreach (var key in new[] { Key.Down, Key.Enter })
                    window.CountryInput.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window), 0, key) { RoutedEvent = Keyboard.KeyDownEvent });
            else
                targetItem.IsSelected = true;
            window.CountryInput.IsDropDownOpen = false;
            await Dispatcher.Yield(DispatcherPriority.Background);
            var selectedCountry = window.CountryInput.SelectedItem as CountryInfo;
            // After the drop-down closes, SelectedItem, the ComboBox text and the editor text must
            // all agree on the Russian name. The draft must be marked dirty, and the file must
            // still equal the snapshot.
            if (selectedCountry == null || selectedCountry.Code != expected || window.CountryInput.Text != target.RussianName ||
                countryEditor.Text != target.RussianName || !window._dirty ||
                !bytes.SequenceEqual(File.ReadAllBytes(Path.Combine(store.DirectoryPath, "profiles.json"))))
                throw new InvalidOperationException($"Выбор пункта после поиска не согласован: query={text}; selected={(window.CountryInput.SelectedItem as CountryInfo)?.Code}; text={window.CountryInput.Text}; editor={countryEditor.Text}; dirty={window._dirty}; item={targetItem.IsSelected}; items={window.CountryInput.Items.Count}.");

            // Raising ClickEvent runs the button's click handlers without any mouse input.
            window.SaveProfileButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Reads the store back from disk. The saved code must match, the dirty flag must be
            // cleared, and the on-screen country must be unchanged.
            if (store.Load().Profiles.Single().CountryCode != expected || window._dirty ||
                window.ReadCountryCode() != expected || window.CountryInput.Text != target.RussianName)
                throw new InvalidOperationException("Поиск → выбор → сохранение → загрузка не сохранили страну: " + text);
            // Saving can rebuild the ComboBox template, so the editor reference is looked up again
            // before the next query.
            window.CountryInput.ApplyTemplate();
            countryEditor = (TextBox)window.CountryInput.Template.FindName("PART_EditableTextBox", window.CountryInput);
        }
        // Quick-clear case: pick GB from the open list, then empty the editor before the drop-down
        // closes. The emptied text must win over the just-picked item.
        countryEditor.Text = "united";
        window.CountryInput.IsDropDownOpen = true;
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.Background);
        var unitedKingdom = window.CountryInput.Items.Cast<CountryInfo>().Single(x => x.Code == "GB");
        ((ComboBoxItem)window.CountryInput.ItemContainerGenerator.ContainerFromItem(unitedKingdom)).IsSelected = true;
        countryEditor.Text = "";
        window.CountryInput.IsDropDownOpen = false;
        await Dispatcher.Yield(DispatcherPriority.Background);
        // Clearing must leave no selection, no text and an empty code, and must mark the draft
        // dirty without writing it. The store still holds "DE" from the last loop pass.
        if (window.CountryInput.SelectedItem != null || window.CountryInput.Text.Length != 0 ||
            countryEditor.Text.Length != 0 || window.ReadCountryCode().Length != 0 ||
            !window._dirty || store.Load().Profiles.Single().CountryCode != "DE")
            throw new InvalidOperationException("Быстрая очистка после выбора восстановила старую страну или записала черновик.");
        // Reloads the current profile from the store so the following map checks start from the
        // saved state and not from the cleared draft.
        window.LoadProfiles(window._profile.Id);

        // With a client country of "BY" and the profile's "DE", the map has two known points, so
        // it must show both the route path and the client marker.
        window._clientCountry = CountryCatalog.Find("BY");
        window.UpdateRouteMap();
        if (window.RouteMapPath.Visibility != Visibility.Visible ||
            window.RouteMapPath.Data == null ||
            window.ClientMapPoint.Visibility != Visibility.Visible)
            throw new InvalidOperationException("Схема не построила маршрут между известными странами.");
        // Switches to the home page before each image is rendered, so the picture is taken there.
        window.HomeNav.IsChecked = true;
        window.UpdateLayout();
        RenderFeatureImage(window, directory, "map-known-countries.png");
        // An unknown client country must hide both the route and the client marker instead of
        // placing a made-up point.
        window._clientCountry = null;
        window.UpdateRouteMap();
        if (window.RouteMapPath.Visibility != Visibility.Collapsed ||
            window.ClientMapPoint.Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("Неизвестная страна клиента получила выдуманную точку или маршрут.");
        RenderFeatureImage(window, directory, "map-unknown-origin.png");
        // "ZZ" is built by hand and has no map coordinates. MapCoordinate must return null for it
        // and for null, and it must give different coordinates for "BY" and "DE".
        var noCoordinates = new CountryInfo("ZZ", "Нет координат", "No coordinates");
        if (MapCoordinate(noCoordinates) != null || MapCoordinate(null) != null ||
            MapCoordinate(CountryCatalog.Find("BY")) == MapCoordinate(CountryCatalog.Find("DE")))
            throw new InvalidOperationException("Геометрия карты не различает страны или подставляет недостающие координаты.");
        window._clientCountry = noCoordinates;
        window.UpdateRouteMap();
        // A client country without coordinates hides the marker and route, and RouteMapText must
        // carry the coordinates message.
        if (window.ClientMapPoint.Visibility != Visibility.Collapsed ||
            window.RouteMapPath.Visibility != Visibility.Collapsed ||
            !window.RouteMapText.Text.Contains("Координаты", StringComparison.Ordinal))
            throw new InvalidOperationException("Страна без координат получила выдуманную геометрию.");
        RenderFeatureImage(window, directory, "map-country-without-coordinates.png");
        window.ProxiesNav.IsChecked = true;
        // A name not in the catalog still lets TryReadSettings succeed, but SaveProfile must
        // return false and leave the stored "DE" untouched.
        window.CountryInput.Text = "Этой страны нет";
        if (!window.TryReadSettings(out var settings) || window.SaveProfile(settings) ||
            store.Load().Profiles.Single().CountryCode != "DE")
            throw new InvalidOperationException("Некорректная страна сохранилась или затёрла прежнее значение.");
        // Puts a valid country back so the protocol saves below succeed, and so the SOCKS4 check
        // can confirm that the country is kept.
        window.ApplyCountryInput("DE");

        // Checks the radio button for a protocol. The default arm covers Socks5 and any other
        // value.
        void SelectProtocol(ProxyProtocol protocol)
        {
            var choice = protocol switch
            {
                ProxyProtocol.Http => window.ProxyHttpChoice,
                ProxyProtocol.Https => window.ProxyHttpsChoice,
                ProxyProtocol.Socks4 => window.ProxySocks4Choice,
                _ => window.ProxySocks5Choice
            };
            choice.IsChecked = true;
        }
        SelectProtocol(ProxyProtocol.Http);
        // Choosing plain HTTP must clear the TLS checkbox.
        if (window.ProxyTlsInput.IsChecked != false)
            throw new InvalidOperationException("HTTP оставил TLS включённым.");
        window.ProxyTlsInput.IsChecked = true;
        // ReadProtocol combines the radio choice with the TLS box: HTTP with TLS reads as HTTPS,
        // and unchecking TLS turns it back into HTTP.
        if (window.ReadProtocol() != ProxyProtocol.Https)
            throw new InvalidOperationException("HTTP с TLS не нормализован в HTTPS.");
        window.ProxyTlsInput.IsChecked = false;
        if (window.ReadProtocol() != ProxyProtocol.Http)
            throw new InvalidOperationException("HTTPS без TLS не нормализован в HTTP.");
        SelectProtocol(ProxyProtocol.Socks5);
        window.ProxyTlsInput.IsChecked = true;
        // SOCKS5 with TLS must survive a save-and-load round trip with both the protocol and
        // UseTls intact.
        if (!window.TryReadSettings(out settings) || !window.SaveProfile(settings) ||
            store.Load().Profiles.Single().Protocol != ProxyProtocol.Socks5 || !store.Load().Profiles.Single().UseTls)
            throw new InvalidOperationException("SOCKS5/TLS не сохранился в профиле.");

        // A password and remember-password are set first, so that the switch to SOCKS4 has
        // something to remove.
        window.PasswordInput.Password = "isolated-unused-secret";
        window.RememberPasswordInput.IsChecked = true;
        SelectProtocol(ProxyProtocol.Socks4);
        window.UsernameInput.Text = "UserID";
        // Under SOCKS4 the password must be emptied, both password controls disabled,
        // remember-password unchecked, and a username alone must count as valid credentials.
        if (!(window.PasswordInput.Password.Length == 0 && !window.PasswordInput.IsEnabled &&
              !window.RememberPasswordInput.IsEnabled && window.RememberPasswordInput.IsChecked != true &&
              window.AreCredentialsValid()))
            throw new InvalidOperationException("SOCKS4 не убрал несовместимый пароль или не принимает UserID.");
        if (!window.TryReadSettings(out settings) || !window.SaveProfile(settings) ||
            store.Load().Profiles.Single().Protocol != ProxyProtocol.Socks4 ||
            store.Load().Profiles.Single().CountryCode != "DE")
            throw new InvalidOperationException("SOCKS4 не сохранился или сбросил страну.");

        // Back on HTTP, no username and no password is a valid anonymous setup, while a username
        // without a password is rejected as an incomplete pair.
        SelectProtocol(ProxyProtocol.Http);
        window.UsernameInput.Clear();
        window.PasswordInput.Clear();
        if (!window.AreCredentialsValid())
            throw new InvalidOperationException("Анонимный HTTP ошибочно требует пароль.");
        window.UsernameInput.Text = "incomplete";
        if (window.AreCredentialsValid())
            throw new InvalidOperationException("Неполная пара реквизитов принята.");
        window.UsernameInput.Clear();
        if (!window.TryReadSettings(out settings) || !window.SaveProfile(settings))
            throw new InvalidOperationException("Изолированный HTTP не сохранён.");
        var firstId = window._profile.Id;
        window.LoadProfiles(firstId);
        // After the reload, the save status text must contain the phrase for a profile without TLS
        // and must not contain the phrase listing TLS with authorization.
        if (!window.ProfileSaveText.Text.Contains("без TLS", StringComparison.Ordinal) ||
            window.ProfileSaveText.Text.Contains("TLS, авторизация", StringComparison.Ordinal))
            throw new InvalidOperationException("HTTP-профиль ошибочно требует непроверенный TLS.");

        // Adds a second profile with an empty country code. From here on the store holds two
        // profiles, so later reads pick a profile by Id instead of using a bare Single().
        var unknown = store.Save(new ProxyProfile { Name = "Без страны", Host = "example.org", CountryCode = "",
            Settings = new AppSettings { Domains = new List<string> { "example.org" } } });
        // Reloads with the first profile selected so that the new profile appears in the home
        // picker's ItemsSource.
        window.LoadProfiles(firstId);
        window.HomeNav.IsChecked = true;
        // With no unsaved draft, picking on the home page switches at once. The profile without a
        // country must show no flag, the placeholder country name and no route.
        window.HomeProfileInput.SelectedItem = ((IEnumerable<ProfileChoice>)window.HomeProfileInput.ItemsSource)
            .Single(x => x.Id == unknown.Id);
        if (window._profile?.Id != unknown.Id ||
            window.HomeProfileInput.SelectedItem is not ProfileChoice { Flag: null, CountryName: "Страна не указана" } ||
            window.RouteMapPath.Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("Главный выбор не переключил профиль или выдумал неизвестную страну.");
        // Editing the name creates a dirty draft. _isolatedProfileConfirmation stands in for the
        // confirmation dialog and answers Cancel.
        window.ProfileNameInput.Text = "Несохранённое название";
        window._isolatedProfileConfirmation = () => MessageBoxResult.Cancel;
        window.HomeProfileInput.SelectedItem = ((IEnumerable<ProfileChoice>)window.HomeProfileInput.ItemsSource)
            .Single(x => x.Id == firstId);
        // Cancel must keep the current profile, put the home picker back on it and keep the edited
        // name and dirty flag.
        if (window._profile?.Id != unknown.Id ||
            ((ProfileChoice)window.HomeProfileInput.SelectedItem).Id != unknown.Id ||
            !window._dirty || window.ProfileNameInput.Text != "Несохранённое название")
            throw new InvalidOperationException("Отмена смены прокси через главную страницу потеряла черновик или выбор.");

        // Answering No discards the draft, so the switch goes through and the dirty flag is
        // cleared.
        window._isolatedProfileConfirmation = () => MessageBoxResult.No;
        window.HomeProfileInput.SelectedItem = ((IEnumerable<ProfileChoice>)window.HomeProfileInput.ItemsSource)
            .Single(x => x.Id == firstId);
        if (window._profile?.Id != firstId || window._dirty)
            throw new InvalidOperationException("Отброшенный черновик не разрешил переключение прокси.");
        window._isolatedProfileConfirmation = null;

        window.ProxiesNav.IsChecked = true;
        window.UpdateLayout();
        window.CountryInput.ApplyTemplate();
        // The editor is looked up again after the page change, then GB is picked as an unsaved
        // selection on the first profile.
        countryEditor = (TextBox)window.CountryInput.Template.FindName("PART_EditableTextBox", window.CountryInput);
        countryEditor.Text = "united";
        window.CountryInput.IsDropDownOpen = true;
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.Background);
        unitedKingdom = window.CountryInput.Items.Cast<CountryInfo>().Single(x => x.Code == "GB");
        ((ComboBoxItem)window.CountryInput.ItemContainerGenerator.ContainerFromItem(unitedKingdom)).IsSelected = true;
        window._isolatedProfileConfirmation = () => MessageBoxResult.Cancel;
        window.HomeProfileInput.SelectedItem = ((IEnumerable<ProfileChoice>)window.HomeProfileInput.ItemsSource)
            .Single(x => x.Id == unknown.Id);
        // Cancelling a switch must keep the picked, unsaved GB selection together with its dirty
        // flag.
        if (window._profile?.Id != firstId ||
            window.CountryInput.SelectedItem is not CountryInfo { Code: "GB" } ||
            window.ReadCountryCode() != "GB" || !window._dirty)
            throw new InvalidOperationException("Отмена смены профиля потеряла несохранённую выбранную страну.");
        window._isolatedProfileConfirmation = () => MessageBoxResult.No;
        // The switch is answered with No while the drop-down is still open, which tests that the
        // closing drop-down does not push GB onto the new profile.
        window.HomeProfileInput.SelectedItem = ((IEnumerable<ProfileChoice>)window.HomeProfileInput.ItemsSource)
            .Single(x => x.Id == unknown.Id);
        window.CountryInput.IsDropDownOpen = false;
        await Dispatcher.Yield(DispatcherPriority.Background);
        // The new profile has no country, so it must show no selection and no text and must not be
        // dirty. The first profile on disk must still hold "DE".
        if (window._profile?.Id != unknown.Id || window.CountryInput.SelectedItem != null ||
            window.CountryInput.Text.Length != 0 || window._dirty ||
            store.Load().Profiles.Single(x => x.Id == firstId).CountryCode != "DE")
            throw new InvalidOperationException("Быстрая смена профиля после выбора страны восстановила старый выбор или пометила новый профиль изменённым.");
        window._isolatedProfileConfirmation = null;

        // In this run the geolocation refresh must not make a request. The status text has to show
        // the isolated-check message instead.
        window.RefreshGeoButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (!window.ClientGeoText.Text.Contains("Изолированная проверка", StringComparison.Ordinal))
            throw new InvalidOperationException("UI_CHECKS не остановил запрос геолокации.");
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the Closed handler. WaitAsync throws TimeoutException if the window is not closed within
        // 5 seconds.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // Each flag names one group of checks above. They are all true because any failure has
        // already thrown.
        return new
        {
            ProfileLoaded = true,
            HomeFlag = true,
            HomeHidesEndpoint = true,
            CountrySearch = true,
            CountrySearchSelection = true,
            CountrySearchSaved = true,
            QuickClear = true,
            KnownRoute = true,
            UnknownOrigin = true,
            MapGeometry = true,
            MissingCoordinates = true,
            InvalidCountryRejected = true,
            HttpWithoutTls = true,
            HttpTlsIsHttps = true,
            HttpsWithoutTlsIsHttp = true,
            Socks5Tls = true,
            Socks4Password = true,
            Socks4Saved = true,
            AnonymousHttp = true,
            IncompleteCredentials = true,
            HttpSaved = true,
            HttpWithoutTlsText = true,
            HomeSwitch = true,
            CancelKeepsDraft = true,
            DiscardSwitches = true,
            CancelKeepsCountry = true,
            QuickSwitch = true,
            GeoBlocked = true
        };
    }
}
