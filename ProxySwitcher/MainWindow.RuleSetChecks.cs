/*
 * Runs a self-test of the rule-set editor in MainWindow. It works on a window built around a given
 * ProfileStore and calls the window's handlers directly instead of clicking. The
 * _isolatedRulesConfirmation delegate supplies each answer to the unsaved-changes question, so the
 * checks run without a message box. Every step reads the store again and throws
 * InvalidOperationException when an expectation fails. If all steps pass, the method closes the
 * window, waits up to five seconds for it to close, and returns a summary object.
 */
using ProxySwitcher.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    // Drives a hidden-runtime window against an isolated store. It checks that switching rule
    // sets honours each answer to the unsaved-draft question, and that Unicode names survive.
    // It also checks binding a set to a proxy, renaming it and deleting a set nothing uses.
    internal static async Task<object> RunIsolatedRulesSelfTestAsync(ProfileStore store)
    {
        var window = new MainWindow(false, () => Task.CompletedTask, null) { _profiles = store };
        if (!window.LoadProfiles(null, null))
            throw new InvalidOperationException("Изолированные наборы не загружены.");
        window.Show();

        Guid originalProxy = window._profile.Id;
        Guid originalRules = window._profile.RulesProfileId;
        // Set B is written straight to the store, not through the editor. RefreshRuleList then
        // puts it into the selector while the original set stays selected.
        RuleProfile alternate = store.SaveRules(new RuleProfile { Name = "Набор B" });
        window.RefreshRuleList(store.Load(), originalRules);

        // "Yes" case: the pending rename of set A must be saved before the switch, and then the
        // selector and the editor must both show B.
        window.RuleNameInput.Text = "Набор A после сохранения";
        window._isolatedRulesConfirmation = () => MessageBoxResult.Yes;
        window.RuleProfileInput.SelectedItem = ((IEnumerable<RuleProfile>)window.RuleProfileInput.ItemsSource)
            .Single(x => x.Id == alternate.Id);
        if (window._rule?.Id != alternate.Id
            || ((RuleProfile)window.RuleProfileInput.SelectedItem).Id != alternate.Id
            || window.RuleNameInput.Text != "Набор B"
            || store.Load().RuleProfiles.Single(x => x.Id == originalRules).Name != "Набор A после сохранения")
            throw new InvalidOperationException("Сохранение при переключении не синхронизировало селектор и редактор.");

        // "Cancel" case: the attempted switch back to A must be undone. B stays selected and the
        // unsaved text stays in the editor.
        window.RuleNameInput.Text = "Несохранённое B";
        window._isolatedRulesConfirmation = () => MessageBoxResult.Cancel;
        window.RuleProfileInput.SelectedItem = ((IEnumerable<RuleProfile>)window.RuleProfileInput.ItemsSource)
            .Single(x => x.Id == originalRules);
        if (window._rule?.Id != alternate.Id
            || ((RuleProfile)window.RuleProfileInput.SelectedItem).Id != alternate.Id
            || window.RuleNameInput.Text != "Несохранённое B")
            throw new InvalidOperationException("Отмена переключения потеряла редактор или выбранный набор.");

        // "No" case: the switch to A goes ahead and the edited name is dropped, so B keeps its
        // stored name.
        window._isolatedRulesConfirmation = () => MessageBoxResult.No;
        window.RuleProfileInput.SelectedItem = ((IEnumerable<RuleProfile>)window.RuleProfileInput.ItemsSource)
            .Single(x => x.Id == originalRules);
        if (window._rule?.Id != originalRules
            || ((RuleProfile)window.RuleProfileInput.SelectedItem).Id != originalRules
            || store.Load().RuleProfiles.Single(x => x.Id == alternate.Id).Name != "Набор B")
            throw new InvalidOperationException("Отказ от сохранения записал отброшенный редактор или не переключил набор.");

        window._isolatedRulesConfirmation = null;
        window.OnNewRules(window, new RoutedEventArgs());
        // The name mixes Cyrillic, CJK and an emoji joined by a zero-width joiner, so the save and
        // reload must keep the full sequence.
        window.RuleNameInput.Text = "Работа / 日本語 / 👩\u200D💻";
        window.DomainsInput.Text = "work.example";
        if (!window.SaveRuleInputs())
            throw new InvalidOperationException("Набор с Unicode-названием не сохранён.");
        Guid newRules = window._rule!.Id;
        // Creating and saving a set in the editor must not change which rule set the proxy is
        // bound to. Only OnBindRules may do that.
        if (store.Load().Profiles.First(x => x.Id == originalProxy).RulesProfileId != originalRules)
            throw new InvalidOperationException("Выбор редактора самовольно изменил привязку прокси.");

        window.OnBindRules(window, new RoutedEventArgs());
        ProxyProfile bound = store.Load().Profiles.First(x => x.Id == originalProxy);
        // After binding, the proxy's own settings must carry the set's domains, so exactly the one
        // domain entered above is expected.
        if (bound.RulesProfileId != newRules || bound.Settings.Domains.Single() != "work.example")
            throw new InvalidOperationException("Привязка независимого набора не обновила настройки прокси.");

        window.RuleNameInput.Text = "Личное — 私用 🌿";
        if (!window.SaveRuleInputs()
            || store.Load().RuleProfiles.Single(x => x.Id == newRules).Name != "Личное — 私用 🌿")
            throw new InvalidOperationException("Переименование независимого набора не выполнено.");

        // Deletion is checked on the store alone, with a set that no proxy is bound to.
        RuleProfile unused = store.SaveRules(new RuleProfile { Name = "Удаляемый набор" });
        store.DeleteRules(unused.Id);
        if (store.Load().RuleProfiles.Any(x => x.Id == unused.Id))
            throw new InvalidOperationException("Неиспользуемый набор не удалён.");

        // RunContinuationsAsynchronously keeps the rest of this method from running inside the
        // Closed handler. WaitAsync throws TimeoutException if Closed has not fired within five
        // seconds.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // This object is only reached when every check above has passed, so each flag is constant
        // true.
        return new
        {
            Loaded = true,
            SaveOnSwitch = true,
            CancelSwitch = true,
            DiscardOnSwitch = true,
            UnicodeName = true,
            IndependentBinding = true,
            Rename = true,
            Delete = true
        };
    }
}
