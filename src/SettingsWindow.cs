/*
 * Builds the preferences window in code as one scrolling page of titled cards, with each row a
 * label, an optional description and a control. Every control writes straight into
 * Settings.Current and then calls Apply with the area it affects, so changes take effect without a
 * save step. Build throws the whole page away and makes it again; it runs on theme changes and
 * after toggles that change what other rows show. The hand-drawn switch, segmented control, slider
 * and shortcut recorder keep their state in closures. Only one shortcut recorder listens at a
 * time, through the stopRecordingShortcut field, and colours come from a Palette chosen for light
 * or dark.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Runtime.InteropServices;

namespace Hangshot;

/// <summary>The preferences page. Changes apply as they happen.</summary>
sealed class SettingsWindow : Window
{
    /// <summary>
    /// Shorthand for the live settings object; every control below reads its starting value here
    /// and writes changes back to it.
    /// </summary>
    static Settings S => Settings.Current;
    readonly AppController app;
    /// <summary>
    /// Replaced by the theme rebuild before Build runs, so the new controls are painted with the
    /// current light or dark colours.
    /// </summary>
    Palette p = Palette.Current();
    /// <summary>
    /// Saved by Build from the outgoing scroller and restored on the new one once it loads, so a
    /// rebuild does not jump the page back to the top.
    /// </summary>
    double scrollOffset;   // remembered across rebuilds
    ScrollViewer? scroller;
    /// <summary>
    /// Holds the Finish of whichever shortcut recorder started last. Build and Closed call it so
    /// that recorder's window-level key handler is removed before its controls are discarded.
    /// </summary>
    Action? stopRecordingShortcut;

    /// <summary>
    /// Sets up the window and its theme hooks, then builds the page once. After this, Build runs
    /// again only through the rebuild action or the handlers that call it.
    /// </summary>
    public SettingsWindow(AppController app)
    {
        this.app = app;
        Title = Loc.L("Hangshot settings", "Configuración de Hangshot", "Paramètres de Hangshot");
        Width = 660; Height = 780; MinWidth = 520; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;

        // Uses the same icon as the dialog that owns it. When none is found, the window falls back
        // to WPF's default icon.
        var icon = InboxDialog.AppIcon();   // title bar, taskbar, Alt+Tab, everything WPF draws
        if (icon is not null) Icon = icon;

        UseLayoutRounding = true;
        // Display formatting mode snaps text to the pixel grid. Together with layout rounding,
        // this keeps the small labels sharp.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // The native handle does not exist until SourceInitialized fires, and DarkTitleBar returns
        // early without it, so the first call has to wait for this event.
        SourceInitialized += (_, _) => DarkTitleBar();

        // Queued onto the window's dispatcher, so the rebuild runs on the UI thread after the
        // current work instead of inside the handler that raised Theme.Changed. The title is set
        // again so it follows the current language, as the rest of the rebuilt page does.
        Action rebuild = () => Dispatcher.BeginInvoke(() =>
        {
            p = Palette.Current();
            Title = Loc.L("Hangshot settings", "Configuración de Hangshot", "Paramètres de Hangshot");
            DarkTitleBar();
            Build();
        });
        Theme.Changed += rebuild;
        // Unsubscribing stops a later theme change from rebuilding a closed window. The invoke
        // detaches any shortcut recorder that was still listening.
        Closed += (_, _) => { Theme.Changed -= rebuild; stopRecordingShortcut?.Invoke(); };
        Build();
    }

    /// <summary>
    /// Rebuilds the entire page from the current settings and palette, then swaps it in as the
    /// window's content. It is safe to call repeatedly: each call replaces the previous scroller
    /// and its controls.
    /// </summary>
    void Build()
    {
        // The offset is read before the old scroller is replaced. Setting Content below swaps it,
        // and the new viewer starts at the top.
        if (scroller is not null) scrollOffset = scroller.VerticalOffset;
        // Any recorder in progress belongs to controls about to be thrown away, so it is finished
        // first to remove its key handlers from the window.
        stopRecordingShortcut?.Invoke();
        Background = p.Window;
        var stack = new StackPanel { Margin = new Thickness(28, 20, 28, 32), MaxWidth = 760 };

        stack.Children.Add(Header());
        // Each control's callback sets one property and then applies only the matching area. Look
        // is used for language and theme, and None for values that are simply read again when next
        // needed.
        stack.Children.Add(Section(Loc.L("General", "General", "Général"),
            Row(Loc.L("Open at sign-in", "Abrir al iniciar sesión", "Ouvrir à la connexion"),
                Loc.L("Start Hangshot when you sign in to Windows.", "Inicia Hangshot al entrar en Windows.", "Lancer Hangshot à l’ouverture de session Windows."),
                Switch(StartupRegistration.IsEnabled, _ => StartupRegistration.Toggle())),
            Row(Loc.L("Language", "Idioma", "Langue"), null,
                Segmented(
                    new (string, string)[] { ("auto", Loc.L("Automatic", "Automático", "Automatique")), ("en", "English"), ("es", "Español"), ("fr", "Français") },
                    S.Language, v => { S.Language = v; S.Apply(Settings.Area.Look); })),
            Row(Loc.L("Appearance", "Apariencia", "Apparence"), null,
                Segmented(
                    new (string, string)[] { ("system", Loc.L("System", "Sistema", "Système")), ("light", Loc.L("Light", "Claro", "Clair")), ("dark", Loc.L("Dark", "Oscuro", "Sombre")) },
                    S.ThemeMode, v => { S.ThemeMode = v; S.Apply(Settings.Area.Look); })),
            Row(Loc.L("Sounds", "Sonidos", "Sons"), Loc.L("A tink when a capture hangs, a pop when it goes.", "Un tintineo al colgar una captura, un pop al quitarla.", "Un tintement quand une capture s’accroche, un pop quand elle part."),
                Switch(!S.SoundOff, on => { S.SoundOff = !on; S.Apply(Settings.Area.None); })),
            Row(Loc.L("Volume", "Volumen", "Volume"), null,
                ValueSlider(0, 1, 0.05, S.Volume, v => $"{v * 100:0}%",
                    v => S.Volume = v,
                    () => { S.Apply(Settings.Area.None); bool prev = S.SoundOff; S.SoundOff = false; Sounds.Tink(); S.SoundOff = prev; }))));

        stack.Children.Add(Section(Loc.L("Screenshots", "Capturas de pantalla", "Captures d’écran"),
            // The one setting that changes Windows itself, so it leads the section. Only offered
            // where it is available.
            !Inbox.Available ? null :
                Row(Loc.L("Handle screenshots", "Encargarse de las capturas", "Gérer les captures"),
                    Loc.L("Screenshots skip your Pictures folder and go to the app's own folder. Only what you drag out is kept. Your Windows setting comes back when you quit.", "Las capturas no pasan por tu carpeta Imágenes y van a la carpeta de la app. Solo se guarda lo que arrastras fuera. Tu ajuste de Windows vuelve al salir.", "Les captures évitent votre dossier Images et vont dans le dossier de l’app. Seul ce que vous en sortez est conservé. Votre réglage Windows revient quand vous quittez."),
                    Switch(Inbox.IsEnabled, on => { app.SetInbox(on); Dispatcher.BeginInvoke(Build); })),
            // The folder that actually gets watched: your Pictures folder normally, the app's own
            // while the handoff is on. It can change while this window is open.
            Row(Loc.L("Screenshots folder", "Carpeta de capturas", "Dossier des captures"),
                app.FolderBeingWatched, Button(Loc.L("Open", "Abrir", "Ouvrir"), () => Shell.Open(app.FolderBeingWatched))),
            Row(Loc.L("Fly from where it was taken", "Volar desde donde se tomó", "S’envoler depuis l’endroit capturé"),
                Loc.L("Full-screen and window captures lift off and fly to the line.", "Las capturas de pantalla completa y de ventana vuelan hasta el tendedero.", "Les captures plein écran et de fenêtre s’envolent jusqu’à la corde."),
                Switch(!S.FlyInOff, on => { S.FlyInOff = !on; S.Apply(Settings.Area.None); })),
            Row(Loc.L("Show the line when a capture arrives", "Mostrar el tendedero al llegar una captura", "Afficher la corde à chaque capture"),
                Loc.L("Otherwise it hangs quietly until you look.", "Si no, se cuelga sin avisar hasta que mires.", "Sinon, elle s’accroche en silence jusqu’à ce que vous regardiez."),
                Switch(!S.PeekOff, on => { S.PeekOff = !on; S.Apply(Settings.Area.None); })),
            Row(Loc.L("How long it shows", "Cuánto tiempo se muestra", "Durée d’affichage"), null,
                ValueSlider(1, 8, 0.5, S.PeekSeconds, v => $"{v:0.#} s",
                    v => S.PeekSeconds = v, () => S.Apply(Settings.Area.None)))));

        stack.Children.Add(SourcesSection());

        stack.Children.Add(Section(Loc.L("Shortcuts", "Atajos", "Raccourcis"),
            Row(Loc.L("Use the Print Screen key", "Usar la tecla Impr Pant", "Utiliser la touche Impr. écran"),
                Loc.L("PrtScn takes a Hangshot screenshot instead of opening the Snipping Tool. Win+PrtScn and Alt+PrtScn work as before.", "Impr Pant hace una captura de Hangshot en lugar de abrir Recortes. Win+Impr Pant y Alt+Impr Pant funcionan como siempre.", "Impr. écran fait une capture Hangshot au lieu d’ouvrir l’Outil Capture. Win+Impr. écran et Alt+Impr. écran fonctionnent comme avant."),
                Switch(S.UsePrintScreen, on => { S.UsePrintScreen = on; S.Apply(Settings.Area.HotKey); })),
            Row(Loc.L("Print Screen takes", "Impr Pant captura", "Impr. écran capture"), null,
                Segmented(
                    new (string, string)[] { ("area", Loc.L("An area you pick", "Un área que eliges", "Une zone choisie")),
                                             ("screen", Loc.L("The whole screen", "Toda la pantalla", "Tout l’écran")) },
                    S.PrintScreenAction, v => { S.PrintScreenAction = v; S.Apply(Settings.Area.None); })),
            Row(Loc.L("Take a screenshot", "Hacer una captura", "Faire une capture d’écran"),
                Loc.L("Drag an area, or click for the whole screen.", "Arrastra un área, o haz clic para toda la pantalla.", "Glissez une zone, ou cliquez pour tout l’écran."),
                ShortcutRecorder(Settings.ShortcutKind.Screenshot)),
            Row(Loc.L("Screenshot the whole screen", "Capturar toda la pantalla", "Capturer tout l’écran"),
                Loc.L("At once, the screen the pointer is on. Can be PrtScn on its own.", "Al instante, la pantalla donde está el puntero. Puede ser solo ImprPant.", "Immédiatement, l’écran où se trouve le pointeur. Peut être Impr. écran seule."),
                ShortcutRecorder(Settings.ShortcutKind.FullScreenshot)),
            Row(Loc.L("Start or stop recording", "Empezar o detener la grabación", "Démarrer ou arrêter l’enregistrement"),
                Loc.L("The same keys again stop it and hang the video.", "Las mismas teclas la detienen y cuelgan el vídeo.", "Les mêmes touches l’arrêtent et accrochent la vidéo."),
                ShortcutRecorder(Settings.ShortcutKind.Record)),
            Row(Loc.L("Show or hide the line", "Mostrar u ocultar el tendedero", "Afficher ou masquer la corde"),
                Loc.L("Click a shortcut, then press the keys. Backspace turns it off.", "Haz clic en un atajo y pulsa las teclas. Retroceso lo desactiva.", "Cliquez sur un raccourci, puis appuyez sur les touches. Retour arrière le désactive."),
                ShortcutRecorder(Settings.ShortcutKind.Line))));

        stack.Children.Add(Section(Loc.L("The line", "El tendedero", "La corde"),
            Row(Loc.L("Bring it down from the top edge", "Bajarlo desde el borde superior", "La faire descendre depuis le bord supérieur"),
                Loc.L("Rest the pointer against the top of a screen.", "Apoya el puntero en la parte superior de una pantalla.", "Posez le pointeur contre le haut d’un écran."),
                Switch(!S.HotEdgeOff, on => { S.HotEdgeOff = !on; S.Apply(Settings.Area.None); })),
            Row(Loc.L("Wait before showing", "Espera antes de mostrar", "Délai avant l’affichage"), null,
                ValueSlider(0.1, 1.0, 0.05, S.RevealDelay, v => $"{v:0.00} s",
                    v => S.RevealDelay = v, () => S.Apply(Settings.Area.None))),
            Row(Loc.L("Wait before tucking away", "Espera antes de recoger", "Délai avant de la ranger"), null,
                ValueSlider(0.2, 3, 0.1, S.RetractDelay, v => $"{v:0.0} s",
                    v => S.RetractDelay = v, () => S.Apply(Settings.Area.None))),
            Row(Loc.L("Photo size", "Tamaño de las fotos", "Taille des photos"), null,
                Segmented(
                    new (string, string)[] { ("0.85", Loc.L("Small", "Pequeño", "Petite")),
                                             ("1", Loc.L("Medium", "Mediano", "Moyenne")),
                                             ("1.2", Loc.L("Large", "Grande", "Grande")) },
                    S.CardScale < 0.95 ? "0.85" : S.CardScale > 1.1 ? "1.2" : "1",
                    v => { S.CardScale = double.Parse(v, System.Globalization.CultureInfo.InvariantCulture); S.Apply(Settings.Area.Line); })),
            Row(Loc.L("Photos on the line", "Fotos en el tendedero", "Photos sur la corde"),
                Loc.L("When it is full, the oldest falls off the end.", "Cuando está lleno, la más antigua se cae por el extremo.", "Quand elle est pleine, la plus ancienne tombe au bout."),
                ValueSlider(0, 12, 1, S.MaxItems, v => v < 0.5 ? Loc.L("As many as fit", "Las que quepan", "Autant que possible") : $"{v:0}",
                    v => S.MaxItems = (int)Math.Round(v), () => S.Apply(Settings.Area.Line))),
            Row(Loc.L("Show on", "Mostrar en", "Afficher sur"), null,
                Segmented(
                    new (string, string)[] { ("pointer", Loc.L("Screen you're using", "La pantalla en uso", "L’écran utilisé")),
                                             ("primary", Loc.L("Main screen", "Pantalla principal", "Écran principal")) },
                    S.ScreenMode, v => { S.ScreenMode = v; S.Apply(Settings.Area.Line); })),
            Row(Loc.L("Breeze", "Brisa", "Brise"),
                Loc.L("Photos sway a little now and then.", "Las fotos se mecen un poco de vez en cuando.", "Les photos se balancent un peu de temps en temps."),
                Switch(!S.BreezeOff, on => { S.BreezeOff = !on; S.Apply(Settings.Area.None); })),
            Row(Loc.L("Hide over full-screen apps", "Ocultar sobre apps a pantalla completa", "Masquer sur les apps en plein écran"),
                Loc.L("Games, videos and presentations stay clear.", "Juegos, vídeos y presentaciones quedan despejados.", "Jeux, vidéos et présentations restent dégagés."),
                Switch(!S.ShowOverFullScreen, on => { S.ShowOverFullScreen = !on; S.Apply(Settings.Area.Line); }))));

        stack.Children.Add(AboutSection());
        stack.Children.Add(AdvancedSection());

        // The whole page scrolls, so every control keeps its natural size.
        scroller = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly };
        Content = scroller;
        // The offset is copied into a local before the Loaded handler is attached. The restore
        // then uses the value saved for this build, even if scrollOffset changes before the new
        // viewer loads.
        double offset = scrollOffset;
        scroller.Loaded += (_, _) => scroller.ScrollToVerticalOffset(offset);
    }

    // --------------------------------------------------------------------------------- sections

    UIElement Header()
    {
        // The app icon at 44 pixels sits beside the name and tagline. When there is no icon, the
        // text stands alone.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
        var icon = InboxDialog.AppIcon();
        if (icon is not null)
            row.Children.Add(new Image { Source = icon, Width = 44, Height = 44, Margin = new Thickness(0, 0, 14, 0) });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Text("Hangshot", 22, FontWeights.SemiBold, p.Text));
        text.Children.Add(Text(Loc.L("Screenshots, hung out to dry.", "Capturas, tendidas al sol.", "Vos captures, étendues au soleil."), 13, FontWeights.Normal, p.Subtle));
        row.Children.Add(text);
        return row;
    }

    /// <summary>In-app capture tools and custom folders, beyond the ones sitting on your Desktop.</summary>
    UIElement SourcesSection()
    {
        var rows = new List<UIElement>();
        rows.Add(Row(Loc.L("Screen recordings", "Grabaciones de pantalla", "Enregistrements d’écran"),
            Loc.L("Recordings hang too, with a frame from the video.", "Las grabaciones también se cuelgan, con un fotograma del vídeo.", "Les enregistrements s’accrochent aussi, avec une image de la vidéo."),
            Switch(!S.RecordingsOff, on => { S.RecordingsOff = !on; S.Apply(Settings.Area.Watchers); Dispatcher.BeginInvoke(Build); })));

        foreach (var src in CaptureSources.Detect())
        {
            // Sources whose id starts with "custom:" are folders the user added, so they get a
            // Remove button. All other sources get an on/off switch backed by DisabledSources.
            bool custom = src.Id.StartsWith("custom:");
            // A source whose folder does not exist yet still gets a row, with a note that watching
            // starts once it appears.
            string desc = src.Exists ? src.Folder : src.Folder + "\n" + Loc.L("Watched as soon as it exists.", "Se vigilará en cuanto exista.", "Surveillé dès qu’il existera.");
            UIElement control;
            if (custom)
            {
                // The path is copied into a local for the lambda, so the click removes this row's
                // folder and not whatever the loop variable holds later.
                string path = src.Folder;
                control = Button(Loc.L("Remove", "Quitar", "Retirer"), () =>
                {
                    // The match ignores case, so every entry that differs only in letter case is
                    // removed with this one click.
                    S.CustomFolders.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
                    S.Apply(Settings.Area.Watchers); Build();
                });
            }
            else
            {
                string id = src.Id;
                control = Switch(!S.DisabledSources.Contains(id), on =>
                {
                    // Removing first and then adding only when off means turning a source off
                    // twice does not list its id twice, and turning it on leaves it absent.
                    S.DisabledSources.Remove(id); if (!on) S.DisabledSources.Add(id);
                    S.Apply(Settings.Area.Watchers);
                });
                // While recordings as a whole are off, each recording source switch is disabled
                // and faded. Switch's Flip checks IsEnabled, so clicks on it do nothing.
                if (src.IsRecording && S.RecordingsOff) { control.IsEnabled = false; control.Opacity = 0.4; }
            }
            rows.Add(Row(src.Name, desc, control, indent: !custom && src.IsRecording));
        }

        rows.Add(Row(Loc.L("Add a folder", "Añadir una carpeta", "Ajouter un dossier"),
            Loc.L("Watch any other folder, like the one another capture app saves to.", "Vigila cualquier otra carpeta, como la de otra app de capturas.", "Surveillez n’importe quel autre dossier, comme celui d’une autre app de capture."),
            Button(Loc.L("Add folder…", "Añadir carpeta…", "Ajouter un dossier…"), AddFolder)));

        return Section(Loc.L("Recordings and other apps", "Grabaciones y otras apps", "Enregistrements et autres apps"), rows.ToArray());
    }

    /// <summary>
    /// Asks for one folder and adds it to CustomFolders, unless an entry that differs only in case
    /// is already there. It then reapplies the watchers and rebuilds so the new row appears. A
    /// cancelled dialog returns with nothing changed.
    /// </summary>
    void AddFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Loc.L("Choose a folder to watch", "Elige una carpeta para vigilar", "Choisissez un dossier à surveiller"),
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) != true) return;
        string folder = dialog.FolderName;
        if (!S.CustomFolders.Any(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)))
            S.CustomFolders.Add(folder);
        S.Apply(Settings.Area.Watchers); Build();
    }

    /// <summary>The part of the page nobody needs but everyone wants: who made it, and how to give something back.</summary>
    UIElement AboutSection()
    {
        // ToString(3) gives major.minor.build. "1.0.0" is shown only when the assembly reports no
        // version.
        string version = typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        return Section(Loc.L("About", "Acerca de", "À propos"),
            Row("Hangshot " + version,
                Loc.L("Made by Sam Carter. Free to use. No account, no network, no analytics.",
                      "Hecho por Sam Carter. Gratis. Sin cuenta, sin red, sin analíticas.",
                      "Créé par Sam Carter. Gratuit. Sans compte, sans réseau, sans statistiques."), null),
            Row(Loc.L("Support Hangshot", "Apoya Hangshot", "Soutenir Hangshot"),
                Loc.L("Hangshot is free. If it saves you time, a donation helps keep it going.", "Hangshot es gratis. Si te ahorra tiempo, una donación ayuda a mantenerlo.", "Hangshot est gratuit. S’il vous fait gagner du temps, un don aide à le faire vivre."),
                AccentButton("♥  " + Loc.L("Donate", "Donar", "Faire un don"), () => Links.Open("https://photo-line.example/donate"))),
            Row(Loc.L("Quick tour", "Recorrido rápido", "Visite guidée"),
                Loc.L("A one-minute look at everything the app does.", "Un vistazo de un minuto a todo lo que hace la app.", "Un aperçu d’une minute de tout ce que fait l’app."),
                Button(Loc.L("Take the tour", "Ver el recorrido", "Faire la visite"), app.StartTour)),
            Row(Loc.L("Website", "Sitio web", "Site web"), Loc.L("Get the latest version, help and the privacy policy.", "Descarga la última versión, ayuda y la política de privacidad.", "Dernière version, aide et politique de confidentialité."),
                Button(Loc.L("Visit website", "Visitar el sitio", "Visiter le site"), () => Links.Open("https://photo-line.example"))),
            Row(Loc.L("Licenses", "Licencias", "Licences"), Loc.L("The Hangshot license, and the open-source parts it's built with.", "La licencia de Hangshot y las piezas de código abierto que usa.", "La licence de Hangshot et les composants open source qu’il utilise."),
                Button(Loc.L("View licenses", "Ver licencias", "Voir les licences"), Legal.Show)));
    }

    /// <summary>The bits of the page nobody opens: where the record lives, putting things back the way
    /// they were, and taking the app off the machine. Kept separate so the everyday settings stand alone.</summary>
    UIElement AdvancedSection()
    {
        // "Are you sure" without a dialog: the first click arms it and relabels the control, the second
        // one does it. After a few seconds it disarms, the way a menu closes when you stop reading it.
        Border? resetButton = null;
        bool armed = false;
        // The armed flag and the button live only for this build. A rebuild creates a fresh,
        // unarmed button, and a pending disarm callback then only touches the discarded one.
        resetButton = Button(Loc.L("Reset settings", "Restablecer ajustes", "Réinitialiser les paramètres"), () =>
        {
            if (!armed)
            {
                // The label is replaced through the Border's child, which Button always creates as
                // a TextBlock.
                armed = true;
                ((TextBlock)resetButton!.Child!).Text = Loc.L("Click again to reset", "Haz clic otra vez", "Cliquez à nouveau");
                Later.After(4, () =>
                {
                    armed = false;
                    // The type check here is defensive; it resets the label once the delay passes,
                    // whether or not the second click came.
                    if (resetButton!.Child is TextBlock t) t.Text = Loc.L("Reset settings", "Restablecer ajustes", "Réinitialiser les paramètres");
                });
                return;
            }
            S.ResetPreferences();
            // Every area except None is applied, so watchers, hotkeys, the line and the look all
            // pick up the default values.
            S.Apply(Settings.Area.Watchers | Settings.Area.HotKey | Settings.Area.Line | Settings.Area.Look);
        });
        var rows = new List<UIElement>();
        // Where the record of what it's doing lives, for when something doesn't work.
        rows.Add(Row(Loc.L("Log file", "Registro", "Journal"),
            Loc.L("Useful when something doesn't work.", "Útil cuando algo no funciona.", "Utile quand quelque chose ne fonctionne pas."),
            Button(Loc.L("Open folder", "Abrir carpeta", "Ouvrir le dossier"), () => Shell.Open(Settings.Folder))));

        rows.Add(Row(Loc.L("Reset settings", "Restablecer ajustes", "Réinitialiser les paramètres"),
            Loc.L("Everything on this page goes back to how it started. What's hanging stays.", "Todo en esta página vuelve a como estaba. Lo colgado se queda.", "Tout sur cette page revient à son état d’origine. Ce qui est accroché reste."),
            resetButton!));

        // Only in the downloaded copy: the Microsoft Store keeps its own tidy list of installed apps.
        if (!Packaged.IsStore)
        {
            // The uninstall row appears only when Installer.Current finds an installed copy
            // outside the Store package. Otherwise the Advanced card ends with the reset row.
            var installed = Installer.Current();
            if (installed is not null)
                rows.Add(Row(Loc.L("Uninstall Hangshot", "Desinstalar Hangshot", "Désinstaller Hangshot"),
                    Loc.L("Remove Hangshot from this PC. You can keep your captures.", "Quita Hangshot de este PC. Puedes conservar tus capturas.", "Supprime Hangshot de ce PC. Vous pouvez garder vos captures."),
                    DangerButton(Loc.L("Uninstall…", "Desinstalar…", "Désinstaller…"), () =>
                    {
                        // The installed executable is started with --uninstall through the shell.
                        // If it cannot start, the failure is only logged and the window stays as
                        // it was.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Installer.ExeIn(installed.Folder), "--uninstall") { UseShellExecute = true }); }
                        catch (Exception ex) { Log.Write("Could not start the uninstaller: " + ex.Message); }
                    })));
        }

        return Section(Loc.L("Advanced", "Avanzado", "Avancé"), rows.ToArray());
    }

    /// <summary>A heading above a rounded card of rows, with hairlines between them.</summary>
    UIElement Section(string title, params UIElement[] all)
    {
        // OfType filters out null entries, which is how optional rows such as the Inbox switch are
        // left out of a section.
        var rows = all.OfType<UIElement>().ToArray();
        var stack = new StackPanel();
        stack.Children.Add(Text(title, 14, FontWeights.SemiBold, p.Text, new Thickness(2, 26, 0, 8)));

        var card = new StackPanel();
        for (int i = 0; i < rows.Length; i++)
        {
            if (i > 0) card.Children.Add(new Border { Height = 1, Background = p.Divider });
            card.Children.Add(rows[i]);
        }
        stack.Children.Add(new Border
        {
            Background = p.Card, BorderBrush = p.CardBorder, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Child = card,
        });
        return stack;
    }

    /// <summary>
    /// Lays out one row as a two-column grid. The labels take the remaining width and the control
    /// sits at its natural size on the right. The indent flag moves the left margin from 16 to 36.
    /// </summary>
    UIElement Row(string title, string? description, UIElement? control, bool indent = false)
    {
        var grid = new Grid { Margin = new Thickness(indent ? 36 : 16, 13, 16, 13), MinHeight = 34 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        labels.Children.Add(Text(title, 14, FontWeights.Normal, p.Text));
        // A null or empty description adds nothing, so the title centres on its own.
        if (!string.IsNullOrEmpty(description))
        {
            var d = Text(description, 12, FontWeights.Normal, p.Subtle, new Thickness(0, 2, 0, 0));
            d.TextWrapping = TextWrapping.Wrap;
            labels.Children.Add(d);
        }
        grid.Children.Add(labels);

        // Only a FrameworkElement control is placed in the second column. A null control leaves
        // that column empty.
        if (control is FrameworkElement fe)
        {
            fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(fe, 1);
            grid.Children.Add(fe);
        }
        return grid;
    }

    /// <summary>
    /// Every text on the page goes through here, so all of it uses Theme.Font.
    /// </summary>
    TextBlock Text(string text, double size, FontWeight weight, Brush brush, Thickness? margin = null) => new()
    {
        Text = text, FontSize = size, FontWeight = weight, Foreground = brush, Margin = margin ?? default,
        FontFamily = Theme.Font,
    };

    // ---------------------------------------------------------------------------------- controls

    /// <summary>An iOS-style toggle.</summary>
    Border Switch(bool on, Action<bool> changed)
    {
        var track = new Border { Width = 40, Height = 20, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        var knob = new Ellipse { Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4, 0, 0, 0) };
        // The starting position is set without animation, so a freshly built page does not slide
        // its switches into place.
        var knobShift = new TranslateTransform(on ? 20 : 0, 0);
        knob.RenderTransform = knobShift;
        track.Child = knob;
        track.Cursor = Cursors.Hand;
        track.Focusable = true;     // keyboard target: Tab to it, Space or Enter to flip it
        // Without a background brush, clicks on the empty part of the track would pass through,
        // since WPF only hit-tests painted areas.
        track.Background = Brushes.Transparent;     // hit-testable even where it is empty

        void Paint()
        {
            track.Background = on ? p.Accent : Brushes.Transparent;
            track.BorderBrush = on ? p.Accent : p.Subtle;
            knob.Fill = on ? Brushes.White : p.Subtle;
        }
        Paint();

        // The captured on parameter serves as the switch's state. Flip inverts it, repaints,
        // animates the knob over 0.16 seconds and then reports the new value to the caller.
        void Flip()
        {
            // A disabled track, such as a recording source while recordings are off, ignores
            // clicks and keys here.
            if (!track.IsEnabled) return;
            on = !on;
            Paint();
            knobShift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(on ? 20 : 0, TimeSpan.FromSeconds(0.16)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            changed(on);
        }
        track.MouseLeftButtonUp += (_, _) => Flip();
        track.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Space or Key.Enter) { Flip(); e.Handled = true; }
        };
        return track;
    }

    /// <summary>A small segmented control: one chosen option, the rest faint.</summary>
    UIElement Segmented((string value, string label)[] options, string? current, Action<string> chosen)
    {
        var host = new StackPanel { Orientation = Orientation.Horizontal };
        var outer = new Border
        {
            CornerRadius = new CornerRadius(6), BorderBrush = p.CardBorder, BorderThickness = new Thickness(1),
            Background = p.Control, Padding = new Thickness(2), Child = host,
        };
        var items = new List<(Border pill, TextBlock text, string value)>();

        void Paint()
        {
            foreach (var (pill, text, value) in items)
            {
                // If current matches none of the option values, no pill is highlighted.
                bool sel = value == current;
                pill.Background = sel ? p.Accent : Brushes.Transparent;
                text.Foreground = sel ? Brushes.White : p.Text;
            }
        }

        foreach (var (value, label) in options)
        {
            var t = Text(label, 12.5, FontWeights.Normal, p.Text);
            var pill = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(11, 5, 11, 6), Child = t, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            // Clicking the pill that is already chosen does nothing, so the callback only fires on
            // a real change.
            pill.MouseLeftButtonUp += (_, _) => { if (current == value) return; current = value; Paint(); chosen(value); };
            items.Add((pill, t, value));
            host.Children.Add(pill);
        }
        Paint();
        return outer;
    }

    /// <summary>
    /// A quiet outlined button drawn from a Border. Hover swaps the background and a left-button
    /// release runs the click action.
    /// </summary>
    Border Button(string label, Action click)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(5), Padding = new Thickness(14, 6, 14, 7),
            Background = p.Control, BorderBrush = p.CardBorder, BorderThickness = new Thickness(1),
            Child = Text(label, 13, FontWeights.Normal, p.Text), Cursor = Cursors.Hand,
        };
        b.MouseEnter += (_, _) => b.Background = p.ControlHover;
        b.MouseLeave += (_, _) => b.Background = p.Control;
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }

    Border DangerButton(string label, Action click)
    {
        // A red button kept apart from the palette, so it looks the same in light and dark themes.
        SolidColorBrush red = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)), redHover = new SolidColorBrush(Color.FromRgb(0xA9, 0x22, 0x15));
        var b = new Border
        {
            CornerRadius = new CornerRadius(5), Padding = new Thickness(16, 6, 16, 7), Background = red,
            Child = Text(label, 13, FontWeights.SemiBold, Brushes.White), Cursor = Cursors.Hand,
        };
        b.MouseEnter += (_, _) => b.Background = redHover;
        b.MouseLeave += (_, _) => b.Background = red;
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }

    /// <summary>The default action: filled with the accent, unlike Button's quiet outline.</summary>
    Border AccentButton(string label, Action click)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(5), Padding = new Thickness(16, 6, 16, 7),
            Background = p.Accent,
            Child = Text(label, 13, FontWeights.SemiBold, Brushes.White), Cursor = Cursors.Hand,
        };
        // Hover dims the whole button instead of changing its colour, since its fill is the accent
        // brush.
        b.MouseEnter += (_, _) => b.Opacity = 0.88;
        b.MouseLeave += (_, _) => b.Opacity = 1;
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }

    /// <summary>A drag-well with our own thumb and a live readable value.</summary>
    UIElement ValueSlider(double min, double max, double step, double value, Func<double, string> format,
                          Action<double> live, Action done)
    {
        // The track starts 9 pixels in, half the 18-pixel thumb. A thumb at margin x is then
        // centred over track position x + 9, and 162 pixels of travel keep it inside the 180-wide
        // area.
        const double trackLeft = 9d, trackWidth = 162d;
        var label = Text(format(value), 12.5, FontWeights.Normal, p.Subtle, new Thickness(0, 0, 12, 0));
        label.MinWidth = 44; label.TextAlignment = TextAlignment.Right; label.VerticalAlignment = VerticalAlignment.Center;

        var track = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = p.Track, VerticalAlignment = VerticalAlignment.Center };
        var fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = p.Accent, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        var thumb = new Ellipse { Width = 18, Height = 18, Fill = p.Thumb, Stroke = p.CardBorder, StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        var dot = new Ellipse { Width = 10, Height = 10, Fill = p.Accent, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };

        var area = new Grid { Width = 180, Height = 24, Background = Brushes.Transparent, Cursor = Cursors.Hand };
        area.Children.Add(track); area.Children.Add(fill); area.Children.Add(thumb); area.Children.Add(dot);

        void Position(double v)
        {
            // Maps the value to a pixel offset. For example, volume 0.5 on 0 to 1 gives f 0.5 and
            // x 81, so the thumb's margin is 81, the 10-pixel dot's margin is 85 (centred at 90)
            // and the fill is 90 wide.
            double f = (v - min) / (max - min);
            double x = f * trackWidth;   // margins are measured from the left, so the knobs sweep to near the right edge
            thumb.Margin = new Thickness(x, 0, 0, 0);
            dot.Margin = new Thickness(x + 4, 0, 0, 0);
            fill.Width = x + trackLeft;
            label.Text = format(v);
        }

        // Turns a pointer position into a stepped value. For example, X 100 on the volume slider
        // gives f about 0.562, or 11.23 steps of 0.05, which rounds to 11 steps and a value of
        // 0.55.
        void FromPoint(Point pt)
        {
            double f = Math.Clamp((pt.X - trackLeft) / trackWidth, 0, 1);
            double v = min + Math.Round(f * (max - min) / step) * step;
            // The second clamp catches a rounded step landing just past the range.
            v = Math.Clamp(v, min, max);
            // Movements that land on the same stepped value are ignored, so live fires only when
            // the value actually changes.
            if (Math.Abs(v - value) < 1e-9) return;
            value = v; Position(v); live(v);
        }

        Position(value);
        // Capturing the mouse keeps move and release events coming while the pointer is dragged
        // outside the slider area.
        area.MouseLeftButtonDown += (_, e) => { area.CaptureMouse(); FromPoint(e.GetPosition(area)); };
        area.MouseMove += (_, e) => { if (area.IsMouseCaptured) FromPoint(e.GetPosition(area)); };
        // done fires only for a drag that began in this slider, and only once, when the capture is
        // released.
        area.MouseLeftButtonUp += (_, _) => { if (!area.IsMouseCaptured) return; area.ReleaseMouseCapture(); done(); };

        var host = new StackPanel { Orientation = Orientation.Horizontal };
        host.Children.Add(label);
        host.Children.Add(area);
        return host;
    }

    /// <summary>A record button for one of the keyboard shortcuts. Click it, press the keys, done.</summary>
    UIElement ShortcutRecorder(Settings.ShortcutKind kind)
    {
        // A shortcut with no text, which is what an unset one is expected to give, is shown as
        // "None".
        string Label() => S.ShortcutText(kind) ?? Loc.L("None", "Ninguno", "Aucun");

        var text = Text(Label(), 13, FontWeights.SemiBold, p.Text);
        text.HorizontalAlignment = HorizontalAlignment.Center;

        var warning = Text("", 12, FontWeights.Normal, p.Warning, new Thickness(0, 4, 0, 0));
        warning.HorizontalAlignment = HorizontalAlignment.Right;

        var box = new Border
        {
            CornerRadius = new CornerRadius(5), Padding = new Thickness(14, 6, 14, 7), MinWidth = 120,
            Background = p.Control, BorderBrush = p.CardBorder, BorderThickness = new Thickness(1),
            Child = text, Cursor = Cursors.Hand,
        };

        var host = new StackPanel();
        host.Children.Add(box);
        host.Children.Add(warning);

        bool recording = false;

        // Declared before Finish so Finish can detach the handler that is assigned just below it.
        KeyEventHandler? onKey = null;

        // Ends recording: it detaches the window and box key handlers and the Activated hook, and
        // restores the border and label. The recording flag makes a second call harmless.
        void Finish()
        {
            if (!recording) return;
            recording = false;
            PreviewKeyDown -= onKey;
            box.PreviewKeyDown -= onKey;
            Activated -= focusHere;
            box.BorderBrush = p.CardBorder;
            text.Text = Label();
        }

        onKey = (_, e) =>
        {
            // Every key is swallowed while recording, so Tab or Enter cannot move focus or trigger
            // other controls.
            e.Handled = true;
            // A bare Alt keystroke arrives as SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (key == Key.Escape) { Finish(); return; }

            var (_, storedModifiers, storedKey) = S.GetShortcut(kind);
            // Backspace (or Delete) turns the shortcut off; nothing is left listening for it then.
            if (key is Key.Back or Key.Delete)
            {
                // The shortcut is marked off while its stored keys are kept, so only the off flag
                // changes.
                S.SetShortcut(kind, true, storedModifiers, storedKey);
                S.Apply(Settings.Area.HotKey);
                Finish();
                return;
            }

            // Modifiers on their own aren't a shortcut, they've yet to be followed by a key.
            bool modifierOnly = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
            // While only modifiers are held, the label shows them followed by an ellipsis, for
            // example "Ctrl+Shift+…". The "+None" that Describe adds for the missing key is cut
            // out first.
            if (modifierOnly)
            {
                uint heldNow = Modifiers();
                text.Text = heldNow != 0 ? HotKeyText.Describe(heldNow, 0).Replace("+None", "") + "+…" : "…";
                return;
            }

            // Modifiers are read from the live keyboard state at the moment the main key arrives,
            // not from the event.
            uint modifiers = Modifiers();
            bool singleKey = (key == Key.PrintScreen) || (key >= Key.F1 && key <= Key.F24);
            // The mask is Alt, Ctrl and Win as built by Modifiers(), leaving out Shift. So Shift+K is
            // refused, while PrintScreen and F1 to F24 may stand alone or with Shift only.
            if ((modifiers & (Native.MOD_ALT | Native.MOD_CONTROL | Native.MOD_WIN)) == 0 && !singleKey)
            {
                warning.Text = Loc.L("Include Ctrl, Alt or Win.", "Incluye Ctrl, Alt o Win.", "Incluez Ctrl, Alt ou Win.");
                return;
            }

            uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            foreach (var other in Enum.GetValues<Settings.ShortcutKind>())
            {
                if (other == kind) continue;
                var (off, otherModifiers, otherKey) = S.GetShortcut(other);
                // A combination already used by another enabled shortcut is refused with a
                // warning. Shortcuts that are turned off do not block their keys from being
                // reused.
                if (!off && otherModifiers == modifiers && otherKey == vk)
                {
                    warning.Text = Loc.L("Already used for another action here.", "Ya se usa para otra acción aquí.", "Déjà utilisé pour une autre action ici.");
                    return;
                }
            }

            warning.Text = "";
            // Reaching this point means the combination passed both checks. It is saved as enabled
            // and the hotkeys are registered again through Apply.
            S.SetShortcut(kind, false, modifiers, vk);
            S.Apply(Settings.Area.HotKey);
            Finish();
        };

        // Starts listening. Handlers go on both the window and the box, and Activated refocuses
        // the box, so keys still reach the recorder after switching away and back.
        void Start()
        {
            if (recording) return;
            // Only one recorder runs at a time. Starting a second one finishes the first, so its
            // window handler can't take the keys meant for this one; Build() and Closed call
            // whichever one started last.
            stopRecordingShortcut?.Invoke();
            recording = true;
            stopRecordingShortcut = Finish;
            text.Text = Loc.L("Press the keys", "Pulsa las teclas", "Appuyez sur les touches");
            box.BorderBrush = p.Accent;
            PreviewKeyDown += onKey;
            box.PreviewKeyDown += onKey;
            Activated += focusHere;
            Keyboard.Focus(box);
        }

        // Returning to the window can leave focus elsewhere. While recording, this puts it back on
        // the box.
        void focusHere(object? sender, EventArgs e)
        {
            if (recording && !box.IsKeyboardFocused) Keyboard.Focus(box);
        }

        box.MouseLeftButtonUp += (_, _) => Start();
        return host;
    }

    /// <summary>
    /// Builds the modifier flags from the keys held right now, with either left or right counting.
    /// For example, Ctrl and Shift held give MOD_CONTROL | MOD_SHIFT.
    /// </summary>
    static uint Modifiers()
    {
        uint m = 0;
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) m |= Native.MOD_CONTROL;
        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) m |= Native.MOD_ALT;
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) m |= Native.MOD_SHIFT;
        if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) m |= Native.MOD_WIN;
        return m;
    }

    // --------------------------------------------------------------------------------- palette

    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Sets DWM window attribute 20 to 1 or 0 according to Theme.IsDark. It returns without doing
    /// anything until the window has a native handle.
    /// </summary>
    void DarkTitleBar()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        int dark = Theme.IsDark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
    }

    /// <summary>
    /// The set of brushes the page draws with, one set for dark and one for light. Current is
    /// called again on every theme rebuild.
    /// </summary>
    sealed record Palette(
        Brush Window, Brush Card, Brush CardBorder, Brush Divider,
        Brush Text, Brush Subtle, Brush Accent, Brush Control, Brush ControlHover,
        Brush Track, Brush Thumb, Brush Warning)
    {
        public static Palette Current()
        {
            Brush B(uint argb)
            {
                // Splits a packed ARGB value by bytes, alpha highest. For example, 0x11223344
                // gives alpha 0x11, red 0x22, green 0x33 and blue 0x44.
                var b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
                // Frozen brushes cannot be changed afterwards, so WPF can share them freely
                // between the controls that use them.
                b.Freeze();
                return b;
            }
            if (Theme.IsDark)
                return new Palette(
                    Window: B(0xFF202020), Card: B(0xFF2B2B2B), CardBorder: B(0xFF3A3A3A), Divider: B(0xFF1F1F1F),
                    Text: B(0xFFFFFFFF), Subtle: B(0xFFC5C5C5), Accent: B(0xFF7C8BFF), Control: B(0xFF333333),
                    ControlHover: B(0xFF3C3C3C), Track: B(0xFF5A5A5A), Thumb: B(0xFF454545), Warning: B(0xFFFFB454));
            return new Palette(
                Window: B(0xFFF3F3F3), Card: B(0xFFFFFFFF), CardBorder: B(0xFFE5E5E5), Divider: B(0xFFEDEDED),
                Text: B(0xFF1B1B1B), Subtle: B(0xFF5F5F5F), Accent: B(0xFF5B6CF5), Control: B(0xFFFBFBFB),
                ControlHover: B(0xFFF0F0F0), Track: B(0xFFC4C4C4), Thumb: B(0xFFFFFFFF), Warning: B(0xFFB45309));
        }
    }
}
