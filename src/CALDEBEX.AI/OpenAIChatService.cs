/*
 * Runs one chat turn against an OpenAI chat model and lets the model call local tools through the
 * dispatcher, feeding each tool's result back until the model gives a final answer. A single
 * conversation list, guarded by a lock, is shared by every SendMessageAsync call. It starts with a
 * system prompt and is trimmed on each new user message, so later calls continue the same dialogue
 * until ResetConversation empties it. One usage log entry is created per turn and saved again as
 * its status, token totals, executed actions and final text change. The caller receives ChatChunk
 * values of text, tool-call, tool-result or error type, while cancellation is rethrown as an
 * exception rather than returned as a chunk.
 */
using System.ClientModel;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Models;
using OpenAI.Chat;

namespace CALDEBEX.AI;

/// <summary>
/// Servicio de chat con IA que usa el SDK oficial de OpenAI.
/// Soporta monitoreo continuo con memoria de conversación.
/// </summary>
public sealed class OpenAIChatService : IAIChatService
{
    private const string ModelName = "gpt-5.4-nano";
    /// <summary>
    /// The key is stored under this name in the secret store, and both IsAvailableAsync and
    /// SendMessageAsync read it from there.
    /// </summary>
    private const string ApiKeySecretName = "OpenAI_ApiKey";

    private readonly ISecretStore _secretStore;
    private readonly IToolDispatcher _dispatcher;
    private readonly IAIUsageLogStore _usageLogStore;
    
    // Conversación persistente (incluye system prompt)
    private readonly List<ChatMessage> _conversation = new();
    /// <summary>
    /// Every read and write of _conversation takes this lock, and the lock is never held across an
    /// await, so a reset or another message can interleave between the steps of a turn.
    /// </summary>
    private readonly object _conversationLock = new();
    
    // Límite de mensajes en historial para evitar consumo excesivo de tokens
    private const int MaxHistoryMessages = 40;

    public OpenAIChatService(
        ISecretStore secretStore,
        IToolDispatcher dispatcher,
        IAIUsageLogStore usageLogStore)
    {
        _secretStore = secretStore;
        _dispatcher = dispatcher;
        _usageLogStore = usageLogStore;
    }

    /// <summary>
    /// Limpia la memoria de conversación (útil al iniciar nuevo monitoreo).
    /// </summary>
    public void ResetConversation()
    {
        lock (_conversationLock)
        {
            // Clearing also removes the system prompt, so the next SendMessageAsync finds an empty
            // list and adds the prompt again.
            _conversation.Clear();
        }
    }

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        var apiKey = await _secretStore.GetSecretAsync(ApiKeySecretName, cancellationToken);
        // Reports only whether a non-blank key is stored. The service is not contacted, so a wrong
        // key still counts as available.
        return !string.IsNullOrWhiteSpace(apiKey);
    }

    public async IAsyncEnumerable<ChatChunk> SendMessageAsync(
        string message,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // message must not be null, because Trim is called on it before anything else.
        var usageEntry = new AIUsageLogEntry
        {
            RequestedAtUtc = DateTime.UtcNow,
            Model = ModelName,
            UserPrompt = message.Trim()
        };

        // The entry is saved before any work so the request appears in the log even if a later
        // step never finishes. The same object is passed to every later save.
        await SaveUsageEntrySafeAsync(usageEntry);

        string? apiKey = null;
        string? setupError = null;
        try
        {
            apiKey = await _secretStore.GetSecretAsync(ApiKeySecretName, cancellationToken);
        }
        catch (OperationCanceledException exception)
        {
            MarkUsageEntry(usageEntry, "Cancelada", "La solicitud fue cancelada por el usuario.");
            await SaveUsageEntrySafeAsync(usageEntry);
            // Cancellation is marked and logged as "Cancelada" first, and the original exception
            // is then rethrown with its stack trace preserved.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
        catch (Exception exception)
        {
            // Other failures are only recorded here, because C# does not allow yield return inside
            // a catch clause. The error chunk is produced after the try instead.
            setupError = exception.Message;
        }

        if (!string.IsNullOrWhiteSpace(setupError))
        {
            MarkUsageEntry(usageEntry, "Error", setupError);
            await SaveUsageEntrySafeAsync(usageEntry);
            yield return new ChatChunk(ChatChunkType.Error, $"Error: {setupError}");
            yield break;
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            MarkUsageEntry(usageEntry, "Error", "Introduce tu API key de OpenAI en Configuracion para activar el chat.");
            await SaveUsageEntrySafeAsync(usageEntry);
            yield return new ChatChunk(ChatChunkType.Error, "Introduce tu API key de OpenAI en Configuración para activar el chat.");
            yield break;
        }

        // The client is built on every call from the stored key, so a key changed in the settings
        // takes effect on the next message.
        // CALDEBEX_OPENAI_ENDPOINT, when set, replaces OpenAI's own address (e.g. a local stand-in).
        var endpoint = Environment.GetEnvironmentVariable("CALDEBEX_OPENAI_ENDPOINT");
        // new Uri throws on a malformed endpoint value, and that exception is not caught here, so
        // it reaches the consumer of the stream.
        var client = string.IsNullOrWhiteSpace(endpoint)
            ? new ChatClient(ModelName, new System.ClientModel.ApiKeyCredential(apiKey))
            : new ChatClient(ModelName, new System.ClientModel.ApiKeyCredential(apiKey),
                new OpenAI.OpenAIClientOptions { Endpoint = new Uri(endpoint) });
        
        // Añadir el mensaje del usuario al historial persistente
        lock (_conversationLock)
        {
            // An empty list means a new or reset conversation. Adding the prompt only then keeps
            // it at index 0, which TrimConversationHistory relies on.
            if (_conversation.Count == 0)
            {
                // Primer mensaje, añadir system prompt
                _conversation.Add(new SystemChatMessage(BuildSystemPrompt()));
            }
            
            // The history gets the message as typed, while the log entry holds the trimmed copy.
            _conversation.Add(new UserChatMessage(message));
            
            // Trim del historial si es muy largo (mantener system prompt + últimos N mensajes)
            TrimConversationHistory();
        }

        // The tool list is rebuilt from the dispatcher once per turn, and the same options are
        // reused for every round of the loop.
        var chatOptions = CreateChatOptions();

        // Each pass sends the whole history. Only a tool-call round continues the loop, and every
        // other outcome leaves through yield break, break or a thrown cancellation.
        while (true)
        {
            ClientResult<ChatCompletion>? response = null;
            string? requestError = null;
            var wasCanceled = false;
            // The request reads a copy taken under the lock, so another message or a reset can
            // change the history meanwhile.
            List<ChatMessage> history;
            lock (_conversationLock)
            {
                history = _conversation.ToList();
            }

            try
            {
                response = await client.CompleteChatAsync(history, chatOptions, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only flagged here so that the log save can be awaited before a
                // new OperationCanceledException carrying the token is thrown. The user's message
                // stays in the history.
                wasCanceled = true;
            }
            catch (Exception exception)
            {
                requestError = exception.Message;
            }

            if (wasCanceled)
            {
                MarkUsageEntry(usageEntry, "Cancelada", "La solicitud fue cancelada por el usuario.");
                await SaveUsageEntrySafeAsync(usageEntry);
                throw new OperationCanceledException(cancellationToken);
            }

            if (!string.IsNullOrWhiteSpace(requestError))
            {
                MarkUsageEntry(usageEntry, "Error", requestError);
                await SaveUsageEntrySafeAsync(usageEntry);
                yield return new ChatChunk(ChatChunkType.Error, $"Error: {requestError}");
                yield break;
            }

            // response is set at this point, because both failure paths above have already left
            // the method.
            var completion = response!.Value;
            // Tokens are added to the entry's running totals, so a turn with several tool rounds
            // logs the sum of all its requests.
            AccumulateTokenUsage(response!, usageEntry);
            await SaveUsageEntrySafeAsync(usageEntry);

            switch (completion.FinishReason)
            {
                case ChatFinishReason.Stop:
                    // Añadir respuesta del asistente al historial
                    lock (_conversationLock)
                    {
                        // The whole completion is stored so the next request includes this
                        // assistant turn.
                        _conversation.Add(new AssistantChatMessage(completion));
                    }
                    
                    var text = ExtractAssistantText(completion);
                    usageEntry.AssistantResponse = MergeAssistantResponse(usageEntry.AssistantResponse, text);
                    MarkUsageEntry(usageEntry, "Completada", null);
                    await SaveUsageEntrySafeAsync(usageEntry);

                    // An empty reply produces no text chunk, but the entry is still marked
                    // "Completada" and the reply is kept in the history.
                    if (!string.IsNullOrEmpty(text))
                    {
                        yield return new ChatChunk(ChatChunkType.Text, text);
                    }

                    break;

                // The assistant message holding the tool calls must be in the history before the
                // matching tool replies, or the next request has replies with no call to answer.
                // Both enter the history together once every call has its reply, so a cancel, or a
                // consumer that stops reading, leaves no call unanswered there.
                case ChatFinishReason.ToolCalls:
                    // Añadir tool calls al historial
                    var toolRound = new List<ChatMessage> { new AssistantChatMessage(completion) };

                    // Informar de que vamos a ejecutar herramientas
                    yield return new ChatChunk(
                        ChatChunkType.ToolCall,
                        $"[Ejecutando {completion.ToolCalls.Count} herramienta(s)...]");

                    // Tool calls run one after another in the order the model gave them. Each
                    // result is logged and saved before its chunk is yielded.
                    foreach (var toolCall in completion.ToolCalls)
                    {
                        // Missing arguments become an empty string, which ExecuteToolAsync turns
                        // into an empty parameter set.
                        var args = toolCall.FunctionArguments?.ToString() ?? "";
                        CommandResult? result = null;
                        string? toolExecutionError = null;
                        var toolWasCanceled = false;

                        try
                        {
                            result = await ExecuteToolAsync(toolCall.FunctionName, args, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            toolWasCanceled = true;
                        }
                        catch (Exception exception)
                        {
                            // A failing tool does not end the turn. Its message becomes a failed
                            // CommandResult that the model receives as the tool reply, so it can
                            // respond to the failure.
                            toolExecutionError = exception.Message;
                        }

                        if (toolWasCanceled)
                        {
                            MarkUsageEntry(usageEntry, "Cancelada", "La solicitud fue cancelada por el usuario.");
                            await SaveUsageEntrySafeAsync(usageEntry);
                            // The throw happens before toolRound joins the history, so tools
                            // already run in this round appear in ExecutedActions but not in the
                            // conversation.
                            throw new OperationCanceledException(cancellationToken);
                        }

                        result ??= new CommandResult(
                            false,
                            $"Error al ejecutar {toolCall.FunctionName}: {toolExecutionError}");

                        usageEntry.ExecutedActions.Add(new AIUsageActionEntry
                        {
                            ExecutedAtUtc = DateTime.UtcNow,
                            Operation = toolCall.FunctionName,
                            ParametersJson = args,
                            ResultMessage = result.Message,
                            Success = result.Success
                        });

                        await SaveUsageEntrySafeAsync(usageEntry);

                        // Añadir resultado de la herramienta al historial
                        toolRound.Add(new ToolChatMessage(toolCall.Id, BuildToolReply(result)));

                        yield return new ChatChunk(ChatChunkType.ToolResult, result.Message);
                    }

                    lock (_conversationLock)
                    {
                        // No trim runs here, so tool rounds can push the history past the limit
                        // until the next user message trims it.
                        _conversation.AddRange(toolRound);
                    }

                    // Continuar el loop: el modelo verá los resultados de las herramientas
                    continue;

                case ChatFinishReason.Length:
                    // The model stopped at its output token limit. The partial completion is
                    // neither shown nor added to the history.
                    MarkUsageEntry(usageEntry, "Error", "Respuesta incompleta por limite de tokens.");
                    await SaveUsageEntrySafeAsync(usageEntry);
                    yield return new ChatChunk(ChatChunkType.Error, "Respuesta incompleta por límite de tokens.");
                    yield break;

                default:
                    // Any other finish reason, for example a content filter stop, ends the turn
                    // with an error chunk naming the reason.
                    var unexpectedReasonMessage = $"Estado inesperado: {completion.FinishReason}";
                    MarkUsageEntry(usageEntry, "Error", unexpectedReasonMessage);
                    await SaveUsageEntrySafeAsync(usageEntry);
                    yield return new ChatChunk(ChatChunkType.Error, unexpectedReasonMessage);
                    yield break;
            }

            // Only the Stop case reaches this line, and it ends the loop.
            break;
        }
    }

    /// <summary>
    /// Turns each dispatcher descriptor into a function tool. A descriptor with a blank schema is
    /// declared with no parameters.
    /// </summary>
    private ChatCompletionOptions CreateChatOptions()
    {
        var options = new ChatCompletionOptions();

        foreach (var descriptor in _dispatcher.GetToolDescriptors())
        {
            if (string.IsNullOrWhiteSpace(descriptor.ParametersJsonSchema))
            {
                options.Tools.Add(ChatTool.CreateFunctionTool(
                    functionName: descriptor.Name,
                    functionDescription: descriptor.Description));
                continue;
            }

            // The schema text is passed through as raw JSON and is not validated here.
            options.Tools.Add(ChatTool.CreateFunctionTool(
                functionName: descriptor.Name,
                functionDescription: descriptor.Description,
                functionParameters: BinaryData.FromString(descriptor.ParametersJsonSchema)));
        }

        return options;
    }

    private async Task<CommandResult> ExecuteToolAsync(
        string functionName,
        string argumentsJson,
        CancellationToken cancellationToken)
    {
        // An empty argument string skips parsing and sends the tool an empty dictionary.
        var parameters = !string.IsNullOrEmpty(argumentsJson)
            ? ParseArguments(argumentsJson)
            : new Dictionary<string, object>();

        return await _dispatcher.DispatchAsync(functionName, parameters, cancellationToken);
    }

    /// <summary>
    /// Flattens a top-level JSON object into name/value pairs. Strings stay strings, integers that
    /// fit a long become long and other numbers become double. Booleans are kept, null stays null,
    /// and nested objects or arrays become their raw JSON text. For example {"pid":42,"ratio":0.5}
    /// gives pid=42L and ratio=0.5. A repeated name keeps its last value. Invalid JSON, or a root
    /// that is not an object (EnumerateObject throws), yields an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, object> ParseArguments(string json)
    {
        try
        {
            var dict = new Dictionary<string, object>();
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                dict[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString()!,
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? l : prop.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null!,
                    _ => prop.Value.ToString()
                };
            }
            return dict;
        }
        catch
        {
            return new Dictionary<string, object>();
        }
    }
    
    /// <summary>
    /// Elimina mensajes antiguos del historial si excede el límite, manteniendo el system prompt.
    /// </summary>
    private void TrimConversationHistory()
    {
        // The limit leaves out the system prompt, so up to 41 entries are kept.
        if (_conversation.Count <= MaxHistoryMessages + 1) // +1 por el system prompt
        {
            return;
        }

        // Eliminar mensajes más antiguos (después del system prompt) hasta quedar dentro del límite
        var messagesToRemove = _conversation.Count - (MaxHistoryMessages + 1);
        // With 45 entries, 45 - 41 = 4 messages are removed starting at index 1, which leaves the
        // system prompt plus the 40 newest messages.
        _conversation.RemoveRange(1, messagesToRemove);
        // Tool replies whose tool-call message was just removed go too: a reply with no call
        // before it makes every later request fail.
        while (_conversation.Count > 1 && _conversation[1] is ToolChatMessage)
        {
            _conversation.RemoveAt(1);
        }
    }
    
    /// <summary>
    /// The prompt is fixed text, added once at the start of each conversation.
    /// </summary>
    private static string BuildSystemPrompt()
    {
        return """
            Eres CALDEBEX, un copiloto de ciberseguridad y optimización de Windows.
            Tienes acceso a herramientas reales del sistema (procesos, puertos, Defender, archivos, registros, red).
            Responde siempre en español. Cuando el usuario te pida algo, piensa qué herramienta(s) concreta(s) ejecutar,
            valida rutas y PIDs antes de acciones destructivas y ofrece al usuario una visión corta y útil del resultado.
            Prefiere las acciones informativas antes que las destructivas. Nunca sugieras tocar procesos ni archivos del sistema (C:\Windows, csrss, svchost...).
            """;
    }

    /// <summary>
    /// When there is no Data, the tool reply is the plain message. Otherwise it is a JSON object
    /// with Success, Message, BytesFreed and Data under their C# names. If serialization fails, the
    /// reply falls back to the message.
    /// </summary>
    private static string BuildToolReply(CommandResult result)
    {
        if (result.Data is null)
        {
            return result.Message;
        }

        try
        {
            return JsonSerializer.Serialize(new
            {
                result.Success,
                result.Message,
                result.BytesFreed,
                result.Data
            });
        }
        catch
        {
            return result.Message;
        }
    }

    /// <summary>
    /// Logging never interrupts the chat, because every exception from the store is swallowed.
    /// CancellationToken.None lets a canceled turn still record its final status.
    /// </summary>
    private async Task SaveUsageEntrySafeAsync(AIUsageLogEntry entry)
    {
        try
        {
            await _usageLogStore.SaveEntryAsync(entry, CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each call overwrites the status, error and end time. The duration is always measured from
    /// RequestedAtUtc, so the last mark gives the full length of the turn.
    /// </summary>
    private static void MarkUsageEntry(AIUsageLogEntry entry, string status, string? errorMessage = null)
    {
        entry.Status = status;
        entry.ErrorMessage = errorMessage;
        entry.CompletedAtUtc = DateTime.UtcNow;
        entry.DurationMs = (entry.CompletedAtUtc.Value - entry.RequestedAtUtc).TotalMilliseconds;
    }

    /// <summary>
    /// Only the first content part's text is read, and any further parts are ignored.
    /// </summary>
    private static string ExtractAssistantText(ChatCompletion completion)
    {
        if (completion.Content.Count == 0)
        {
            return string.Empty;
        }

        return completion.Content[0].Text ?? string.Empty;
    }

    /// <summary>
    /// An existing "Hola " merged with " Listo" becomes "Hola", two Environment.NewLine sequences,
    /// then "Listo". A blank new text leaves the existing text unchanged.
    /// </summary>
    private static string MergeAssistantResponse(string existingResponse, string newResponse)
    {
        if (string.IsNullOrWhiteSpace(newResponse))
        {
            return existingResponse;
        }

        if (string.IsNullOrWhiteSpace(existingResponse))
        {
            return newResponse.Trim();
        }

        return existingResponse.TrimEnd() + Environment.NewLine + Environment.NewLine + newResponse.Trim();
    }

    /// <summary>
    /// Token counts are read from the raw response JSON, accepting both naming styles. When
    /// total_tokens is missing or 0, input plus output is used: prompt 120 and completion 30 add
    /// 150. Any error leaves the entry unchanged.
    /// </summary>
    private static void AccumulateTokenUsage(ClientResult<ChatCompletion> response, AIUsageLogEntry entry)
    {
        try
        {
            var rawResponseJson = TryGetRawResponseJson(response);
            if (string.IsNullOrWhiteSpace(rawResponseJson))
            {
                return;
            }

            using var document = JsonDocument.Parse(rawResponseJson);
            if (!document.RootElement.TryGetProperty("usage", out var usageElement))
            {
                return;
            }

            var inputTokens = ReadUsageValue(usageElement, "prompt_tokens", "input_tokens");
            var outputTokens = ReadUsageValue(usageElement, "completion_tokens", "output_tokens");
            var totalTokens = ReadUsageValue(usageElement, "total_tokens");

            entry.InputTokens += inputTokens;
            entry.OutputTokens += outputTokens;
            entry.TotalTokens += totalTokens > 0 ? totalTokens : inputTokens + outputTokens;
        }
        catch
        {
        }
    }

    /// <summary>
    /// First tries the buffered Content and accepts it only if it starts with "{". Otherwise it
    /// reads ContentStream, rewinding before and after when the stream can seek, and leaveOpen
    /// keeps the stream usable by the response. That stream text is returned without a check, and
    /// any parse error is caught by the caller.
    /// </summary>
    private static string? TryGetRawResponseJson(ClientResult<ChatCompletion> response)
    {
        try
        {
            var content = response.GetRawResponse().Content.ToString();
            if (!string.IsNullOrWhiteSpace(content) && content.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                return content;
            }
        }
        catch
        {
        }

        try
        {
            var stream = response.GetRawResponse().ContentStream;
            if (stream is null)
            {
                return null;
            }

            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
            var json = reader.ReadToEnd();

            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            return json;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The first listed property that is present and fits an int wins, and 0 is returned when none
    /// does. For example, a missing prompt_tokens with input_tokens of 80 gives 80.
    /// </summary>
    private static int ReadUsageValue(JsonElement usage, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (usage.TryGetProperty(propertyName, out var property) && property.TryGetInt32(out var value))
            {
                return value;
            }
        }

        return 0;
    }
}
