/*
 * Builds the main window's control tree in code. It has a header with the score badge and
 * wordmark, and a two-column body of pinned and main card lists. The loading view shares the
 * body's row, laid over the card lists. Below come an action bar and a footer. Controls needed
 * later are registered in one NameScope and kept in fields, and buttons are wired to the window's
 * click handlers.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Zalvoza.Core.Resources;
using Path = Avalonia.Controls.Shapes.Path;
namespace Zalvoza.Desktop
{
    public partial class MainWindow : Window
    {
        // The named controls the rest of the window reads; InitializeComponent sets each where it
        // builds it.
        private Border ScoreBadge = null!;
        private TextBlock ScoreText = null!, SummaryText = null!, QuarantineNote = null!, VersionText = null!;
        private ScrollViewer PinnedScroll = null!, Scroller = null!;
        private ItemsControl PinnedCards = null!, Cards = null!;
        private NoirLoadingView LoadingView = null!;
        private Button FeedbackBtn = null!, LangBtn = null!, UpdateLinkBtn = null!, UpdateModeBtn = null!;

        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            BeginInit();
            Title = Strings.GuiTitleMain;
            Height = 832;
            Width = 1186;
            MinHeight = 522;
            MinWidth = 926;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            using (var icon = AssetLoader.Open(new Uri("avares://Zalvoza/Assets/icon_256.png"))) Icon = new WindowIcon(icon);

            DataTemplates.Add(new FuncDataTemplate<GroupHeaderVm>((_, _) => CreateGroupHeaderView()));
            DataTemplates.Add(new FuncDataTemplate<HealthCardVm>((_, _) => CreateHealthCardView()));

            var root = new Grid
            {
                Margin = new Thickness(28, 22, 28, 22),
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto")
            };
            Content = root;

            // Header: score card on the left, wordmark on the right
            var header = new Grid
            {
                Margin = new Thickness(0, 0, 0, 16),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var scoreCard = new Border
            {
                Background = Resource<IBrush>("CardBrush"),
                BorderBrush = Resource<IBrush>("CardEdge"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(22, 18, 22, 18),
                Margin = new Thickness(0, 0, 18, 0)
            };
            Grid.SetColumn(scoreCard, 0);
            header.Children.Add(scoreCard);

            var scoreGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            scoreCard.Child = scoreGrid;

            var scoreBadge = new Border
            {
                Name = "ScoreBadge",
                Width = 92,
                Height = 92,
                CornerRadius = new CornerRadius(46),
                BorderThickness = new Thickness(3),
                BorderBrush = Resource<IBrush>("DimBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ScoreBadge", scoreBadge);
            ScoreBadge = scoreBadge;
            Grid.SetColumn(scoreBadge, 0);
            scoreGrid.Children.Add(scoreBadge);

            var scoreText = new TextBlock
            {
                Name = "ScoreText",
                Text = "…",
                FontSize = 34,
                FontWeight = FontWeight.Bold,
                Foreground = Resource<IBrush>("TextBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ScoreText", scoreText);
            ScoreText = scoreText;
            scoreBadge.Child = scoreText;

            var scoreInfo = new StackPanel
            {
                Margin = new Thickness(20, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(scoreInfo, 1);
            scoreGrid.Children.Add(scoreInfo);

            scoreInfo.Children.Add(new TextBlock
            {
                Text = Strings.GuiMainScoreHeading,
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                Foreground = Resource<IBrush>("TextBrush")
            });

            var summaryText = new TextBlock
            {
                Name = "SummaryText",
                Text = "Prohlížím stroj…",
                FontSize = 13,
                Foreground = Resource<IBrush>("DimBrush"),
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            nameScope.Register("SummaryText", summaryText);
            SummaryText = summaryText;
            scoreInfo.Children.Add(summaryText);

            var brand = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(brand, 1);
            header.Children.Add(brand);

            var wordmark = new TextBlock
            {
                Name = "Wordmark",
                FontSize = 26,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Right
            };
            nameScope.Register("Wordmark", wordmark);
            wordmark.Inlines!.Add(new Run("V I K T O ") { Foreground = Resource<IBrush>("TextBrush") });
            wordmark.Inlines.Add(new Run("R") { Foreground = Resource<IBrush>("RedBrush") });
            brand.Children.Add(wordmark);

            var underline = new Rectangle
            {
                Height = 1,
                Fill = Resource<IBrush>("RedBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 5, 0, 5)
            };
            underline.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width") { Source = wordmark });
            brand.Children.Add(underline);

            brand.Children.Add(new TextBlock
            {
                Text = Strings.GuiMainSubtitle,
                FontSize = 13,
                TextAlignment = TextAlignment.Right,
                Foreground = Resource<IBrush>("DimBrush"),
                FontStyle = FontStyle.Italic,
                Margin = new Thickness(0, 0, 16, 0)
            });

            // Body: pinned cards and the main card list
            var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            var pinnedScroll = new ScrollViewer
            {
                Name = "PinnedScroll",
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 10, 0)
            };
            nameScope.Register("PinnedScroll", pinnedScroll);
            PinnedScroll = pinnedScroll;
            Grid.SetColumn(pinnedScroll, 0);
            body.Children.Add(pinnedScroll);

            var pinnedCards = new ItemsControl
            {
                Name = "PinnedCards",
                VerticalAlignment = VerticalAlignment.Top
            };
            nameScope.Register("PinnedCards", pinnedCards);
            PinnedCards = pinnedCards;
            pinnedScroll.Content = pinnedCards;

            var scroller = new ScrollViewer
            {
                Name = "Scroller",
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 8, 0),
                Focusable = true
            };
            nameScope.Register("Scroller", scroller);
            Scroller = scroller;
            Grid.SetColumn(scroller, 1);
            body.Children.Add(scroller);

            var cards = new ItemsControl { Name = "Cards" };
            nameScope.Register("Cards", cards);
            Cards = cards;
            scroller.Content = cards;

            var loadingView = new NoirLoadingView { Name = "LoadingView" };
            nameScope.Register("LoadingView", loadingView);
            LoadingView = loadingView;
            Grid.SetRow(loadingView, 1);
            root.Children.Add(loadingView);

            // Action bar
            var actions = new DockPanel
            {
                Margin = new Thickness(0, 16, 0, 0),
                LastChildFill = false
            };
            Grid.SetRow(actions, 2);
            root.Children.Add(actions);

            var cleanButton = new Button
            {
                Theme = Resource<ControlTheme>("FixButton"),
                FontSize = 14,
                Padding = new Thickness(16, 9, 16, 9)
            };
            DockPanel.SetDock(cleanButton, Dock.Left);
            cleanButton.Click += Clean_Click;
            ToolTip.SetTip(cleanButton, Strings.GuiTipClean);
            AutomationProperties.SetName(cleanButton, Strings.GuiBtnClean);
            cleanButton.Content = IconLabel(new Path
            {
                Data = Resource<Geometry>("IconGun"),
                Fill = new ImmutableSolidColorBrush(0xFF0A1A0E),
                Width = 20,
                Height = 20,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            }, Strings.GuiBtnClean);
            actions.Children.Add(cleanButton);

            var diskMapButton = new Button
            {
                Theme = Resource<ControlTheme>("MapButtonFilled"),
                Margin = new Thickness(10, 0, 0, 0)
            };
            DockPanel.SetDock(diskMapButton, Dock.Left);
            diskMapButton.Click += DiskMap_Click;
            ToolTip.SetTip(diskMapButton, Strings.GuiTipDiskMap);
            AutomationProperties.SetName(diskMapButton, Strings.GuiBtnDiskMap);
            diskMapButton.Content = IconLabel(new Path
            {
                Data = Resource<Geometry>("IconMapPin"),
                Fill = new ImmutableSolidColorBrush(0xFF06232A),
                Width = 17,
                Height = 17,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            }, Strings.GuiBtnDiskMap);
            actions.Children.Add(diskMapButton);

            var startupButton = new Button
            {
                Theme = Resource<ControlTheme>("StartupButtonFilled"),
                Margin = new Thickness(10, 0, 0, 0)
            };
            DockPanel.SetDock(startupButton, Dock.Left);
            startupButton.Click += Startup_Click;
            ToolTip.SetTip(startupButton, Strings.GuiTipFixStartup);
            AutomationProperties.SetName(startupButton, Strings.GuiBtnStartup);
            startupButton.Content = IconLabel(new Path
            {
                Data = Resource<Geometry>("IconPower"),
                Stroke = new ImmutableSolidColorBrush(0xFF2A1C05),
                StrokeThickness = 1.9,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Width = 17,
                Height = 17,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            }, Strings.GuiBtnStartup);
            actions.Children.Add(startupButton);

            var quarantineButton = new Button
            {
                Theme = Resource<ControlTheme>("ToolButton"),
                Margin = new Thickness(10, 0, 0, 0)
            };
            DockPanel.SetDock(quarantineButton, Dock.Left);
            quarantineButton.Click += Quarantine_Click;
            ToolTip.SetTip(quarantineButton, Strings.GuiTipQuarantine);
            AutomationProperties.SetName(quarantineButton, Strings.GuiBtnQuarantine);
            quarantineButton.Content = IconLabel(new Path
            {
                Data = Resource<Geometry>("IconCage"),
                Stroke = Resource<IBrush>("TextBrush"),
                StrokeThickness = 1.7,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Width = 17,
                Height = 17,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            }, Strings.GuiBtnQuarantine);
            actions.Children.Add(quarantineButton);

            var quarantineNote = new TextBlock
            {
                Name = "QuarantineNote",
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
                MaxWidth = 330,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Resource<IBrush>("DimBrush"),
                IsVisible = false
            };
            nameScope.Register("QuarantineNote", quarantineNote);
            QuarantineNote = quarantineNote;
            DockPanel.SetDock(quarantineNote, Dock.Left);
            quarantineNote.Bind(ToolTip.TipProperty, new Binding("Text") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            actions.Children.Add(quarantineNote);

            var helpButton = new Button
            {
                Content = "?",
                Theme = Resource<ControlTheme>("ToolButton")
            };
            DockPanel.SetDock(helpButton, Dock.Right);
            ToolTip.SetTip(helpButton, Strings.GuiTipHelp);
            helpButton.Click += Help_Click;
            actions.Children.Add(helpButton);

            var feedbackBtn = new Button
            {
                Name = "FeedbackBtn",
                Theme = Resource<ControlTheme>("ToolButton"),
                Margin = new Thickness(0, 0, 10, 0),
                IsVisible = false
            };
            nameScope.Register("FeedbackBtn", feedbackBtn);
            FeedbackBtn = feedbackBtn;
            DockPanel.SetDock(feedbackBtn, Dock.Right);
            feedbackBtn.Click += Feedback_Click;
            ToolTip.SetTip(feedbackBtn, Strings.GuiTipFeedback);
            AutomationProperties.SetName(feedbackBtn, Strings.GuiTipFeedback);
            feedbackBtn.Content = new Path
            {
                Data = Resource<Geometry>("IconFeedback"),
                Stroke = Resource<IBrush>("TextBrush"),
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Width = 18,
                Height = 18,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            actions.Children.Add(feedbackBtn);

            var donateButton = new Button
            {
                Theme = Resource<ControlTheme>("ToolButton"),
                Margin = new Thickness(0, 0, 10, 0)
            };
            DockPanel.SetDock(donateButton, Dock.Right);
            donateButton.Click += Donate_Click;
            ToolTip.SetTip(donateButton, Strings.GuiTipDonate);
            AutomationProperties.SetName(donateButton, Strings.GuiTipDonate);
            donateButton.Content = new Path
            {
                Data = Resource<Geometry>("IconCoinHeart"),
                Fill = Resource<IBrush>("AmberBrush"),
                Width = 19,
                Height = 19,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            actions.Children.Add(donateButton);

            var langBtn = new Button
            {
                Name = "LangBtn",
                Theme = Resource<ControlTheme>("ToolButton"),
                Margin = new Thickness(0, 0, 10, 0)
            };
            nameScope.Register("LangBtn", langBtn);
            LangBtn = langBtn;
            DockPanel.SetDock(langBtn, Dock.Right);
            langBtn.Click += Lang_Click;
            ToolTip.SetTip(langBtn, Strings.GuiTipLanguage);
            AutomationProperties.SetName(langBtn, Strings.GuiTipLanguage);
            langBtn.Content = new Path
            {
                Data = Resource<Geometry>("IconGlobe"),
                Stroke = Resource<IBrush>("TextBrush"),
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                Width = 18,
                Height = 18,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            actions.Children.Add(langBtn);

            var rescanBtn = new Button
            {
                Name = "RescanBtn",
                Theme = Resource<ControlTheme>("ToolButton"),
                Margin = new Thickness(0, 0, 10, 0)
            };
            nameScope.Register("RescanBtn", rescanBtn);
            DockPanel.SetDock(rescanBtn, Dock.Right);
            rescanBtn.Click += Rescan_Click;
            ToolTip.SetTip(rescanBtn, Strings.GuiTipRescan);
            AutomationProperties.SetName(rescanBtn, Strings.GuiTipRescan);
            rescanBtn.Content = new Path
            {
                Data = Resource<Geometry>("IconRefresh"),
                Stroke = Resource<IBrush>("TextBrush"),
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Width = 18,
                Height = 18,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            actions.Children.Add(rescanBtn);

            // Footer
            var footer = new DockPanel
            {
                Margin = new Thickness(2, 12, 0, 0),
                LastChildFill = false
            };
            Grid.SetRow(footer, 3);
            root.Children.Add(footer);

            var footerLinks = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(footerLinks, Dock.Right);
            footer.Children.Add(footerLinks);

            var updateLinkBtn = new Button
            {
                Name = "UpdateLinkBtn",
                Theme = Resource<ControlTheme>("FooterLink"),
                IsVisible = false,
                Foreground = Resource<IBrush>("AmberBrush"),
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 14, 0)
            };
            nameScope.Register("UpdateLinkBtn", updateLinkBtn);
            UpdateLinkBtn = updateLinkBtn;
            updateLinkBtn.Click += UpdateLink_Click;
            footerLinks.Children.Add(updateLinkBtn);

            var versionText = FooterText(null);
            versionText.Name = "VersionText";
            nameScope.Register("VersionText", versionText);
            VersionText = versionText;
            footerLinks.Children.Add(versionText);

            footerLinks.Children.Add(FooterText(" · "));
            footerLinks.Children.Add(FooterText("© 2026 MileRio"));
            footerLinks.Children.Add(FooterText(" · "));

            var websiteBtn = new Button
            {
                Name = "WebsiteBtn",
                Theme = Resource<ControlTheme>("FooterLink"),
                Content = "tool-site.example"
            };
            nameScope.Register("WebsiteBtn", websiteBtn);
            websiteBtn.Click += Website_Click;
            footerLinks.Children.Add(websiteBtn);

            footerLinks.Children.Add(FooterText(" · "));

            var updateModeBtn = new Button
            {
                Name = "UpdateModeBtn",
                Theme = Resource<ControlTheme>("FooterLink")
            };
            nameScope.Register("UpdateModeBtn", updateModeBtn);
            UpdateModeBtn = updateModeBtn;
            updateModeBtn.Click += UpdateMode_Click;
            ToolTip.SetTip(updateModeBtn, Strings.GuiTipUpdate);
            footerLinks.Children.Add(updateModeBtn);

            EndInit();

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Looks the key up through this window's resource chain; a missing key or a resource of
        /// another type yields null rather than throwing.
        /// </summary>
        private T? Resource<T>(string key) where T : class
        {
            return this.FindResource(key) as T;
        }

        private static StackPanel IconLabel(Path icon, string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(icon);
            panel.Children.Add(new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            });
            return panel;
        }

        /// <summary>
        /// A null text leaves Text unset, as for the version line.
        /// </summary>
        private TextBlock FooterText(string? text)
        {
            var block = new TextBlock
            {
                FontSize = 11,
                Foreground = Resource<IBrush>("DimBrush")
            };
            if (text != null)
            {
                block.Text = text;
            }
            return block;
        }
    }
}
