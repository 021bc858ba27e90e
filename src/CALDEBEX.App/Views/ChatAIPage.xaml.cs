/*
 * Implements a chat page that sends user messages to an AI chat service and shows the replies as
 * bubbles in MessagesPanel. A prompt gallery built from the prompt library lists ready-made
 * prompts by category. Clicking a card may ask for a folder or file, fills that path into the
 * template, and sends it through the same SendMessageAsync path as typed text. SendMessageAsync
 * consumes a stream of chunks: it collects Text, shows ToolCall and ToolResult progress in one
 * shared thinking indicator, and posts a single reply once the stream ends. The fields _isSending,
 * _activeChatCts and _thinkingIndicator carry the state of the request in progress between
 * sending, cancelling and clearing, while the Loaded handler locks the input until an API key is
 * found.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CALDEBEX.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace CALDEBEX.App.Views
{
    public partial class ChatAIPage : Page
    {
        /// <summary>
        /// Resolved from App.ServiceProvider and may be null; in that case SendMessageAsync shows
        /// the unavailable message instead of streaming.
        /// </summary>
        private readonly IAIChatService _chatService;
        /// <summary>
        /// Only read by ChatAIPage_Loaded, to decide whether the API key overlay locks the input.
        /// </summary>
        private readonly ISecretStore _secretStore;

        /// <summary>
        /// May be null, in which case BuildPromptGallery and RenderPromptCards return early and the
        /// gallery stays empty.
        /// </summary>
        private readonly IPromptLibrary _promptLibrary;
        /// <summary>
        /// "__ALL__" is the sentinel for no filter: RenderPromptCards calls GetAll for it and
        /// GetByCategory for any other value, and BuildCategoryButton compares tags against it to
        /// highlight the active button.
        /// </summary>
        private string _activeCategory = "__ALL__";

        /// <summary>
        /// Non-null only while a send is running. It is created in SendMessageAsync and disposed
        /// and cleared in that method's finally block, so CancelRequestButton_Click finds null
        /// between sends and does nothing.
        /// </summary>
        private CancellationTokenSource _activeChatCts;
        /// <summary>
        /// Reentrancy guard set only through SetChatBusy. PromptCard_Click, SendMessageAsync and
        /// ClearChatButton_Click all refuse to act while it is true, so at most one request streams
        /// at a time.
        /// </summary>
        private bool _isSending;
        /// <summary>
        /// The progress block of the current send, or null when none is shown;
        /// RemoveThinkingIndicator and ClearChatButton_Click reset it.
        /// </summary>
        private TextBlock _thinkingIndicator;

        public ChatAIPage()
        {
            // Must run first, because BuildPromptGallery and RefreshWelcomeItems below use named
            // XAML elements such as CategoryFilterPanel and PromptGalleryItems.
            InitializeComponent();
            Loaded += ChatAIPage_Loaded;

            // GetService returns null for an unregistered service instead of throwing, which is
            // why each of these three fields is null-checked wherever it is used.
            _chatService = App.ServiceProvider.GetService<IAIChatService>();
            _secretStore = App.ServiceProvider.GetService<ISecretStore>();
            _promptLibrary = App.ServiceProvider.GetService<IPromptLibrary>();

            BuildPromptGallery();
            RefreshWelcomeItems();

            // LanguageChanged is a static event, so the handler is removed on Unloaded; otherwise
            // the static event would keep this page reachable and keep rebuilding its gallery.
            CALDEBEX.App.Services.LocalizationService.LanguageChanged += OnLanguageChanged;
            Unloaded += (_, _) =>
            {
                CALDEBEX.App.Services.LocalizationService.LanguageChanged -= OnLanguageChanged;
            };
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Category names are localized, so the old selection matches none after a switch.
            _activeCategory = "__ALL__";
            // Rebuilding the gallery also re-renders the cards, and the welcome bullets are
            // refreshed separately because they are plain text outside the gallery.
            BuildPromptGallery();
            RefreshWelcomeItems();
        }

        private void RefreshWelcomeItems()
        {
            if (ChatWelcomeItems != null)
            {
                // Joins four bullet lines with "\n" and leaves no newline after the last one.
                ChatWelcomeItems.Text =
                    "• " + CALDEBEX.App.Services.LocalizationService.T("chat.welcome.item1") + "\n" +
                    "• " + CALDEBEX.App.Services.LocalizationService.T("chat.welcome.item2") + "\n" +
                    "• " + CALDEBEX.App.Services.LocalizationService.T("chat.welcome.item3") + "\n" +
                    "• " + CALDEBEX.App.Services.LocalizationService.T("chat.welcome.item4");
            }
        }

        private void BuildPromptGallery()
        {
            if (_promptLibrary == null)
                return;

            // The buttons are rebuilt from scratch on every call, so the highlighted one always
            // matches _activeCategory. The "all" button comes first, and every library category
            // follows with its display text equal to its tag.
            CategoryFilterPanel.Children.Clear();
            CategoryFilterPanel.Children.Add(BuildCategoryButton("__ALL__", CALDEBEX.App.Services.LocalizationService.T("chat.cat.all")));

            foreach (string cat in _promptLibrary.GetCategories())
            {
                CategoryFilterPanel.Children.Add(BuildCategoryButton(cat, cat));
            }

            // Cards are re-rendered last, so they always match the filter the buttons show.
            RenderPromptCards();
        }

        private Button BuildCategoryButton(string category, string display)
        {
            // The active button gets the solid accent background with white text, and the others
            // get the light accent with accent text. Tag holds the category key that
            // CategoryFilter_Click reads, which for the "all" button differs from its label.
            var btn = new Button
            {
                Content = display,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11,
                Tag = category,
                Background = category == _activeCategory
                    ? (Brush)FindResource("AccentBrush")
                    : (Brush)FindResource("AccentLightBrush"),
                Foreground = category == _activeCategory
                    ? Brushes.White
                    : (Brush)FindResource("AccentBrush"),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };

            btn.Click += CategoryFilter_Click;
            return btn;
        }

        private void CategoryFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string category)
            {
                // The whole gallery is rebuilt rather than just the cards, because that is what
                // moves the highlight to the clicked button.
                _activeCategory = category;
                BuildPromptGallery();
            }
        }

        private void RenderPromptCards()
        {
            if (_promptLibrary == null)
                return;

            // Cleared first so a re-render replaces the cards instead of appending to them.
            PromptGalleryItems.Items.Clear();

            var items = _activeCategory == "__ALL__"
                ? _promptLibrary.GetAll()
                : _promptLibrary.GetByCategory(_activeCategory);

            foreach (var item in items)
            {
                PromptGalleryItems.Items.Add(BuildPromptCard(item));
            }
        }

        private Border BuildPromptCard(PromptItem item)
        {
            // Tag stores the PromptItem itself, and PromptCard_Click reads it back from the
            // sender.
            var card = new Border
            {
                Background = (Brush)FindResource("CardBackgroundBrush"),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(4),
                Padding = new Thickness(12, 10, 12, 10),
                Cursor = Cursors.Hand,
                Width = 220,
                Tag = item,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    ShadowDepth = 1,
                    BlurRadius = 6,
                    Color = Colors.Black,
                    Opacity = 0.05
                }
            };

            card.MouseLeftButtonUp += PromptCard_Click;

            var stack = new StackPanel();

            var cat = new TextBlock
            {
                Text = item.Category.ToUpperInvariant(),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("AccentBrush"),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var title = new TextBlock
            {
                Text = item.Title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("PrimaryTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };

            var preview = new TextBlock
            {
                Text = BuildPromptPreview(item.PromptTemplate),
                FontSize = 11,
                Foreground = (Brush)FindResource("SecondaryTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 40,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            stack.Children.Add(cat);
            stack.Children.Add(title);
            stack.Children.Add(preview);

            // When both flags are set, the note names only the folder, although
            // ResolvePromptTemplateAsync asks for both a folder and a file.
            if (item.RequiresFolder || item.RequiresFile)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = item.RequiresFolder ? CALDEBEX.App.Services.LocalizationService.T("chat.requiresFolder") : CALDEBEX.App.Services.LocalizationService.T("chat.requiresFile"),
                    FontSize = 10,
                    FontStyle = FontStyles.Italic,
                    Foreground = (Brush)FindResource("MutedTextBrush"),
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }

            card.Child = stack;
            return card;
        }

        private static string BuildPromptPreview(string template)
        {
            // A template longer than 110 characters is cut. For example, a 150-character template
            // keeps its first 110 characters, loses trailing whitespace and gains "...", for at
            // most 113 characters. A 110-character template is returned unchanged. The card's
            // MaxHeight of 40 and ellipsis trimming may clip the preview further.
            const int maxLength = 110;
            if (template.Length <= maxLength)
                return template;
            return template[..maxLength].TrimEnd() + "...";
        }

        private async void PromptCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Cards are also disabled through PromptGalleryPanel while busy; this check covers a
            // click arriving anyway.
            if (_isSending)
                return;

            var border = sender as Border;
            if (border?.Tag is not PromptItem item)
                return;

            // Null means a dialog was cancelled, and the click then ends without touching
            // MessageInput.
            string resolved = await ResolvePromptTemplateAsync(item);
            if (resolved == null)
                return;

            // Writing into MessageInput lets SendMessageAsync treat the prompt exactly like typed
            // text, which it reads, trims and clears. Setting Text also raises TextChanged.
            MessageInput.Text = resolved;
            await SendMessageAsync();
        }

        private Task<string> ResolvePromptTemplateAsync(PromptItem item)
        {
            // The result is complete when returned, because the dialogs are modal and run
            // synchronously. The folder is asked for before the file, and cancelling either
            // returns null before the next dialog opens.
            string template = item.PromptTemplate;

            if (item.RequiresFolder)
            {
                string selectedFolder = PickFolder();
                if (string.IsNullOrEmpty(selectedFolder))
                    return Task.FromResult<string>(null);

                // Both placeholder spellings are replaced without regard to case, so "{PATH}"
                // matches too. For example, "List {path}" with folder D:\Work becomes "List
                // D:\Work".
                template = template.Replace("{ruta}", selectedFolder, StringComparison.OrdinalIgnoreCase);
                template = template.Replace("{path}", selectedFolder, StringComparison.OrdinalIgnoreCase);
            }

            if (item.RequiresFile)
            {
                string selectedFile = PickFile();
                if (string.IsNullOrEmpty(selectedFile))
                    return Task.FromResult<string>(null);

                template = template.Replace("{archivo}", selectedFile, StringComparison.OrdinalIgnoreCase);
                template = template.Replace("{file}", selectedFile, StringComparison.OrdinalIgnoreCase);
            }

            return Task.FromResult(template);
        }

        private static string PickFolder()
        {
            // The title is chosen by CurrentLanguage, with the Spanish text for any value other
            // than "en" or "zh".
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = CALDEBEX.App.Services.LocalizationService.CurrentLanguage switch
                {
                    "en" => "Select a folder",
                    "zh" => "Xuanze yige wenjianjia",
                    _ => "Selecciona una carpeta"
                },
                Multiselect = false
            };

            // ShowDialog returns a bool?, and any result other than true, whether false or null,
            // is treated as a cancel.
            if (dialog.ShowDialog() != true)
                return null;

            return dialog.FolderName;
        }

        private static string PickFile()
        {
            // CheckFileExists makes the dialog reject a typed name that does not exist, so a
            // returned path names an existing file.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = CALDEBEX.App.Services.LocalizationService.CurrentLanguage switch
                {
                    "en" => "Select a file",
                    "zh" => "Xuanze yige wenjian",
                    _ => "Selecciona un archivo"
                },
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true)
                return null;

            return dialog.FileName;
        }

        private async void ChatAIPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Stays false unless the read succeeds and yields a non-empty value, so a missing
            // store, a missing key and a failed read all show the overlay.
            bool hasApiKey = false;

            try
            {
                if (_secretStore != null)
                {
                    string apiKey =
                        await _secretStore.GetSecretAsync(
                            "OpenAI_ApiKey",
                            default);

                    hasApiKey =
                        !string.IsNullOrEmpty(apiKey);
                }
            }
            catch
            {
                // Ignore secret read issues here.
            }

            if (!hasApiKey)
            {
                // Without a key the input and the send button are disabled and the cancel button
                // is hidden, leaving only the overlay usable.
                ApiKeyOverlay.Visibility =
                    Visibility.Visible;

                MessageInput.IsEnabled =
                    false;

                SendButton.IsEnabled =
                    false;

                CancelRequestButton.Visibility =
                    Visibility.Collapsed;
            }
            else
            {
                ApiKeyOverlay.Visibility =
                    Visibility.Collapsed;

                MessageInput.IsEnabled =
                    true;

                MessageInput.Focus();

                // Uses UpdateSendState instead of enabling SendButton outright, so an empty input
                // box still leaves the button disabled.
                UpdateSendState();
            }
        }

        private void ClearChatButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Clearing is refused during a request. Otherwise the streamed reply would still be
            // added to MessagesPanel after the clear.
            if (_isSending)
            {
                MessageBox.Show(
                    CALDEBEX.App.Services.LocalizationService.T("chat.busy.desc"),
                    CALDEBEX.App.Services.LocalizationService.T("chat.busy.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The confirmation text is chosen inline by CurrentLanguage, with Spanish as the
            // fallback.
            string confirmMsg = CALDEBEX.App.Services.LocalizationService.CurrentLanguage switch
            {
                "en" => "Are you sure you want to erase the whole conversation history? The AI will forget what was discussed.",
                "zh" => "Queding yao qingkong zhengge duihua lishi ma? AI jiang wangji yiqian de neirong.",
                _ => "¿Seguro que quieres borrar todo el historial de la conversación? La IA olvidará lo hablado hasta ahora."
            };
            string confirmTitle = CALDEBEX.App.Services.LocalizationService.CurrentLanguage switch
            {
                "en" => "Clear conversation",
                "zh" => "Qingkong duihua",
                _ => "Limpiar conversación"
            };
            var result = MessageBox.Show(
                confirmMsg,
                confirmTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // A failing reset is swallowed, so the visible conversation is cleared anyway.
                _chatService?.ResetConversation();
            }
            catch
            {
                // Ignore chat reset issues.
            }

            // Removes every child, including the prompt gallery if it sits in this panel, which is
            // why AddPromptGalleryBack re-adds it after the welcome bubble.
            MessagesPanel.Children.Clear();

            AddWelcomeMessage();
            AddPromptGalleryBack();
            RefreshWelcomeItems();

            // The indicator went out with the other children, and dropping the reference keeps
            // later code from working on a detached block.
            _thinkingIndicator = null;

            MessageInput.Focus();
        }

        private void AddWelcomeMessage()
        {
            // Styled like an assistant bubble but without a border. It is used only after a clear
            // and carries the single chat.cleared heading.
            var welcomeBorder = new Border
            {
                Background =
                    (System.Windows.Media.Brush)
                    FindResource("CardBackgroundBrush"),
                CornerRadius =
                    new CornerRadius(12),
                Padding =
                    new Thickness(16),
                Margin =
                    new Thickness(0, 0, 64, 16),
                HorizontalAlignment =
                    HorizontalAlignment.Left,
                MaxWidth =
                    600,
                Effect =
                    new System.Windows.Media.Effects.DropShadowEffect
                    {
                        ShadowDepth = 2,
                        BlurRadius = 8,
                        Color = Colors.Black,
                        Opacity = 0.08
                    }
            };

            var welcomeContent =
                new StackPanel();

            welcomeContent.Children.Add(
                new TextBlock
                {
                    Text = CALDEBEX.App.Services.LocalizationService.T("chat.cleared"),
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Foreground =
                        (System.Windows.Media.Brush)
                        FindResource("PrimaryTextBrush")
                });

            welcomeBorder.Child =
                welcomeContent;

            MessagesPanel.Children.Add(
                welcomeBorder);
        }

        private void AddPromptGalleryBack()
        {
            // A WPF element can have only one logical parent, and adding it to a second panel
            // throws. So it is first detached from whatever Panel holds it, and after
            // Children.Clear the check usually finds none.
            if (PromptGalleryPanel.Parent is System.Windows.Controls.Panel parent)
            {
                parent.Children.Remove(PromptGalleryPanel);
            }

            MessagesPanel.Children.Add(PromptGalleryPanel);

            // Rebuilt so the buttons and cards match the current language and _activeCategory.
            BuildPromptGallery();
        }

        private void GoToSettings_Click(
            object sender,
            RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation container such
            // as a Frame, and the click then does nothing.
            if (NavigationService != null)
            {
                NavigationService.Navigate(
                    new System.Uri(
                        "Views/SettingsPage.xaml",
                        System.UriKind.Relative));
            }
        }

        private void MessageInput_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            // Keeps the send button in step with whether the box holds any non-whitespace text.
            UpdateSendState();
        }

        private async void MessageInput_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Enter sends; Shift+Enter, with either Shift key, does not.
            if (e.Key == Key.Enter &&
                !Keyboard.IsKeyDown(Key.LeftShift) &&
                !Keyboard.IsKeyDown(Key.RightShift))
            {
                // Marking the key handled keeps the TextBox from also processing this Enter.
                e.Handled = true;

                await SendMessageAsync();
            }
        }

        private async void SendButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            await SendMessageAsync();
        }

        private void CancelRequestButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Returns when no request is running or when a cancel was already requested.
            if (_activeChatCts == null ||
                _activeChatCts.IsCancellationRequested)
                return;

            // Disabled at once so repeated clicks have no effect; SetChatBusy(false) hides it, and
            // the next SetChatBusy(true) enables it again.
            CancelRequestButton.IsEnabled =
                false;

            // If the service observes the token, the stream ends with an
            // OperationCanceledException, which SendMessageAsync turns into the cancelled message.
            _activeChatCts.Cancel();

            if (_thinkingIndicator != null)
            {
                _thinkingIndicator.Text =
                    CALDEBEX.App.Services.LocalizationService.T("chat.cancelling");
            }
        }

        private async Task SendMessageAsync()
        {
            // Typed Enter and the send button reach this method directly, so the guard is repeated
            // here.
            if (_isSending)
                return;

            string message =
                MessageInput.Text?.Trim();

            // Whitespace-only input trims to empty and is ignored, and the box is then left as it
            // was.
            if (string.IsNullOrEmpty(message))
                return;

            // The message is already captured, so the box can be emptied at once. Clearing raises
            // TextChanged, which runs UpdateSendState.
            MessageInput.Clear();

            AddUserMessage(message);

            SetChatBusy(true);

            _activeChatCts =
                new CancellationTokenSource();

            // Start time of the request, passed to EnsureMinimumDurationAsync on every exit path
            // so the reply never appears sooner than three seconds after sending.
            var startedAtUtc =
                DateTime.UtcNow;

            var responseBuilder =
                new StringBuilder();

            // The indicator is kept in a field so that ToolCall and ToolResult chunks, Cancel and
            // Clear can all reach the same block.
            _thinkingIndicator =
                AddThinkingIndicator(
                    CALDEBEX.App.Services.LocalizationService.T("chat.connecting"));

            try
            {
                if (_chatService != null)
                {
                    await foreach (
                        var chunk
                        in _chatService
                            .SendMessageAsync(
                                message,
                                _activeChatCts.Token))
                    {
                        // Every path that ends the stream removes the indicator and adds exactly
                        // one assistant bubble. That bubble holds the reply, an error, the
                        // empty-reply note or the cancelled note.
                        switch (chunk.Type)
                        {
                            // Text chunks are only collected here and not shown; the full reply appears
                            // as a single message once the stream ends.
                            case ChatChunkType.Text:
                                responseBuilder.Append(
                                    chunk.Content);
                                break;

                            // Each ToolCall overwrites the indicator text with a note built from
                            // the chunk content, and a ToolResult overwrites it again, so only the
                            // latest step is visible.
                            case ChatChunkType.ToolCall:

                                // BeginInvoke runs the update through the page's Dispatcher.
                                // Awaiting it makes the update finish before the next chunk is
                                // read.
                                await Dispatcher.BeginInvoke(() =>
                                {
                                    if (_thinkingIndicator != null)
                                    {
                                        _thinkingIndicator.Text =
                                            CALDEBEX.App.Services.LocalizationService.Tf("chat.executing", chunk.Content) + "...";
                                    }
                                });

                                break;

                            case ChatChunkType.ToolResult:

                                await Dispatcher.BeginInvoke(() =>
                                {
                                    if (_thinkingIndicator != null)
                                    {
                                        _thinkingIndicator.Text =
                                            CALDEBEX.App.Services.LocalizationService.Tf("chat.completed", chunk.Content);
                                    }
                                });

                                break;

                            case ChatChunkType.Error:
                                // An Error chunk ends the send, and any text already collected is
                                // discarded. The return below still runs the finally block.
                                await EnsureMinimumDurationAsync(startedAtUtc);

                                await Dispatcher.BeginInvoke(() =>
                                {
                                    RemoveThinkingIndicator();
                                    AddAssistantMessage(CALDEBEX.App.Services.LocalizationService.Tf("chat.error", chunk.Content), true);
                                });

                                return;
                        }
                    }

                    // Reached when the stream ends normally, with no Error chunk and no exception.
                    await EnsureMinimumDurationAsync(startedAtUtc);

                    await Dispatcher.BeginInvoke(() =>
                    {
                        RemoveThinkingIndicator();

                        // A stream that ends without any Text chunk is shown as an error message
                        // instead of an empty bubble.
                        if (responseBuilder.Length > 0)
                        {
                            AddAssistantMessage(
                                responseBuilder.ToString());
                        }
                        else
                        {
                            AddAssistantMessage(
                                CALDEBEX.App.Services.LocalizationService.T("chat.ai.empty"),
                                isError: true);
                        }
                    });
                }
                else
                {
                    // Without a chat service nothing is sent, but the user bubble and the
                    // three-second wait still happen.
                    await EnsureMinimumDurationAsync(startedAtUtc);

                    await Dispatcher.BeginInvoke(() =>
                    {
                        RemoveThinkingIndicator();
                        AddAssistantMessage(
                            CALDEBEX.App.Services.LocalizationService.T("chat.ai.unavailable"),
                            isError: true);
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // A cancel keeps the same minimum wait and shows its note as a normal, non-error
                // bubble.
                await EnsureMinimumDurationAsync(startedAtUtc);

                await Dispatcher.BeginInvoke(() =>
                {
                    RemoveThinkingIndicator();
                    AddAssistantMessage(
                        CALDEBEX.App.Services.LocalizationService.T("chat.cancelled"),
                        isError: false);
                });
            }
            catch (Exception ex)
            {
                // Any other exception is shown as an error bubble carrying its message.
                await EnsureMinimumDurationAsync(startedAtUtc);

                await Dispatcher.BeginInvoke(() =>
                {
                    RemoveThinkingIndicator();
                    AddAssistantMessage(
                        CALDEBEX.App.Services.LocalizationService.Tf("chat.error", ex.Message),
                        isError: true);
                });
            }
            finally
            {
                // Runs on every exit path, including the return after an Error chunk, so the busy
                // state is always restored.
                await Dispatcher.BeginInvoke(() =>
                {
                    SetChatBusy(false);
                    ScrollToBottom();
                });

                // Disposing and clearing the field is what makes CancelRequestButton_Click a no-op
                // between requests.
                _activeChatCts?.Dispose();
                _activeChatCts = null;
            }
        }

        private void AddUserMessage(string message)
        {
            // The user bubble is right-aligned on the accent color. CornerRadius runs top-left,
            // top-right, bottom-right, bottom-left, so 12,12,4,12 squares the bottom-right corner.
            var border =
                new Border
                {
                    Background =
                        (System.Windows.Media.Brush)
                        FindResource("AccentBrush"),
                    CornerRadius =
                        new CornerRadius(
                            12,
                            12,
                            4,
                            12),
                    Padding =
                        new Thickness(16),
                    Margin =
                        new Thickness(
                            64,
                            0,
                            0,
                            16),
                    HorizontalAlignment =
                        HorizontalAlignment.Right,
                    MaxWidth =
                        600,
                    Effect =
                        new System.Windows.Media
                            .Effects
                            .DropShadowEffect
                        {
                            ShadowDepth = 2,
                            BlurRadius = 8,
                            Color =
                                ((System.Windows.Media.SolidColorBrush)
                                    FindResource(
                                        "AccentBrush"))
                                .Color,
                            Opacity = 0.3
                        }
                };

            border.Child = CreateSelectableText(
                message,
                System.Windows.Media.Brushes.White);

            // Starts invisible and 20 pixels to the right. The two 200 ms animations below take
            // opacity from 0 to 1 and X from 20 to 0.
            border.Opacity = 0;
            border.RenderTransform =
                new System.Windows.Media
                    .TranslateTransform(
                        20,
                        0);

            MessagesPanel.Children.Add(border);

            ScrollToBottom();

            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            var slideIn = new System.Windows.Media.Animation.DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(200));

            border.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            (border.RenderTransform as System.Windows.Media.TranslateTransform)
                .BeginAnimation(
                    System.Windows.Media.TranslateTransform.XProperty,
                    slideIn);
        }

        private void AddAssistantMessage(string message, bool isError = false)
        {
            // isError swaps both the border and the text brush to ErrorBrush. The bubble sits on
            // the left, squares its bottom-left corner and slides in from -20.
            var border =
                new Border
                {
                    Background =
                        (System.Windows.Media.Brush)
                        FindResource("CardBackgroundBrush"),
                    CornerRadius =
                        new CornerRadius(
                            12,
                            12,
                            12,
                            4),
                    Padding =
                        new Thickness(16),
                    Margin =
                        new Thickness(
                            0,
                            0,
                            64,
                            16),
                    HorizontalAlignment =
                        HorizontalAlignment.Left,
                    MaxWidth =
                        600,
                    BorderBrush = isError
                        ? (System.Windows.Media.Brush)FindResource("ErrorBrush")
                        : (System.Windows.Media.Brush)FindResource("BorderBrush"),
                    BorderThickness = new Thickness(1),
                    Effect =
                        new System.Windows.Media
                            .Effects
                            .DropShadowEffect
                        {
                            ShadowDepth = 2,
                            BlurRadius = 8,
                            Color = Colors.Black,
                            Opacity = 0.08
                        }
                };

            System.Windows.Media.Brush foreground = isError
                ? (System.Windows.Media.Brush)FindResource("ErrorBrush")
                : (System.Windows.Media.Brush)FindResource("PrimaryTextBrush");

            border.Child = CreateSelectableText(message, foreground);

            border.Opacity = 0;
            border.RenderTransform =
                new System.Windows.Media
                    .TranslateTransform(
                        -20,
                        0);

            MessagesPanel.Children.Add(border);

            ScrollToBottom();

            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            var slideIn = new System.Windows.Media.Animation.DoubleAnimation(-20, 0, TimeSpan.FromMilliseconds(200));

            border.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            (border.RenderTransform as System.Windows.Media.TranslateTransform)
                .BeginAnimation(
                    System.Windows.Media.TranslateTransform.XProperty,
                    slideIn);
        }

        private static System.Windows.Controls.TextBox CreateSelectableText(
            string message,
            System.Windows.Media.Brush foreground)
        {
            // A read-only, borderless TextBox is used instead of a TextBlock so the reply text can
            // be selected with the mouse and copied, while no caret shows.
            var tb = new System.Windows.Controls.TextBox
            {
                Text = message,
                FontSize = 14,
                Foreground = foreground,
                TextWrapping = TextWrapping.Wrap,
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                IsUndoEnabled = false,
                Cursor = Cursors.IBeam,
                FocusVisualStyle = null
            };

            var menu = new System.Windows.Controls.ContextMenu();

            var copyItem = new System.Windows.Controls.MenuItem
            {
                Header = CALDEBEX.App.Services.LocalizationService.CurrentLanguage switch
                {
                    "en" => "Copy",
                    "zh" => "Fuzhi",
                    _ => "Copiar"
                },
                InputGestureText = "Ctrl+C"
            };

            copyItem.Click += (s, e) =>
            {
                try
                {
                    // With nothing selected, Copy takes the whole message.
                    var toCopy = string.IsNullOrEmpty(tb.SelectedText)
                        ? tb.Text
                        : tb.SelectedText;

                    // Empty text is skipped, and any exception from the clipboard is swallowed so
                    // the menu click cannot crash the page.
                    if (!string.IsNullOrEmpty(toCopy))
                        Clipboard.SetText(toCopy);
                }
                catch { }
            };

            var selectAllItem = new System.Windows.Controls.MenuItem
            {
                Header = CALDEBEX.App.Services.LocalizationService.CurrentLanguage switch
                {
                    "en" => "Select all",
                    "zh" => "Quanxuan",
                    _ => "Seleccionar todo"
                },
                InputGestureText = "Ctrl+A"
            };

            selectAllItem.Click += (s, e) =>
            {
                tb.SelectAll();
            };

            menu.Items.Add(copyItem);
            menu.Items.Add(selectAllItem);

            tb.ContextMenu = menu;

            return tb;
        }

        private TextBlock AddThinkingIndicator(string initialMessage)
        {
            // Appended as the last child of MessagesPanel and returned so the caller can keep it
            // in _thinkingIndicator.
            var thinking =
                new TextBlock
                {
                    Text = initialMessage,
                    FontSize = 13,
                    Foreground =
                        (System.Windows.Media.Brush)
                        FindResource("MutedTextBrush"),
                    FontStyle = FontStyles.Italic,
                    Margin =
                        new Thickness(
                            24,
                            8,
                            0,
                            16),
                    HorizontalAlignment =
                        HorizontalAlignment.Left
                };

            MessagesPanel.Children.Add(
                thinking);

            ScrollToBottom();

            return thinking;
        }

        private void ScrollToBottom()
        {
            MessagesScroll.ScrollToEnd();
        }

        private void RemoveThinkingIndicator()
        {
            // Safe to call repeatedly: the field is cleared after removal, so a second call
            // returns here.
            if (_thinkingIndicator == null)
                return;

            MessagesPanel.Children.Remove(
                _thinkingIndicator);

            _thinkingIndicator = null;
        }

        private void SetChatBusy(bool isBusy)
        {
            // While busy, input is enabled only if the overlay is hidden, and send only if the box
            // has text. The gallery is disabled so no card can start a second request, and the
            // cancel button is shown and enabled only while busy.
            _isSending =
                isBusy;

            MessageInput.IsEnabled =
                !isBusy &&
                ApiKeyOverlay.Visibility !=
                Visibility.Visible;

            SendButton.IsEnabled =
                !isBusy &&
                !string.IsNullOrWhiteSpace(
                    MessageInput.Text);

            SendButtonText.Text =
                isBusy
                    ? CALDEBEX.App.Services.LocalizationService.T("chat.waiting")
                    : CALDEBEX.App.Services.LocalizationService.T("chat.send");

            PromptGalleryPanel.IsEnabled =
                !isBusy;

            CancelRequestButton.Visibility =
                isBusy
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            CancelRequestButton.IsEnabled =
                isBusy;
        }

        private void UpdateSendState()
        {
            // Unlike SetChatBusy, this also keeps send disabled while the API key overlay is
            // visible.
            SendButton.IsEnabled =
                !_isSending &&
                ApiKeyOverlay.Visibility !=
                Visibility.Visible &&
                !string.IsNullOrWhiteSpace(
                    MessageInput.Text);
        }

        private static async Task EnsureMinimumDurationAsync(
            DateTime startedAtUtc)
        {
            // Pads the call out to three seconds. For example, a reply after 1.2 s waits another
            // 1.8 s, while one after 4 s gives a negative remainder and no delay.
            var elapsed =
                DateTime.UtcNow - startedAtUtc;

            var remaining =
                TimeSpan.FromSeconds(3)
                - elapsed;

            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay(
                    remaining);
            }
        }
    }
}
