using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrasaTra.OpenTelemetry;

namespace DrasaTra;

[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class KioskBridge
{
    /// <summary>
    /// Get tracer for telemetry
    /// </summary>
    private static readonly global::OpenTelemetry.Trace.Tracer Tracer = OpenTelemetryManager.Instance.GetTracer();

    /// <summary>
    /// Dictionary of notification handlers, one handler per notification type.
    /// </summary>
    private readonly IDictionary<string, List<Action<JsonElement>>> handlers =
        new Dictionary<string, List<Action<JsonElement>>>();

    /// <summary>
    /// Event fired when host notifies client.
    /// </summary>
    public event EventHandler<string>? ClientNotification;

    /// <summary>
    /// Dictionary of query handlers, one handler per query type.
    /// </summary>
    private readonly IDictionary<string, Func<object?[], object?>> queries =
        new Dictionary<string, Func<object?[], object?>>();

    /// <summary>
    /// JSON serializer options.
    /// </summary>
    private readonly JsonSerializerOptions options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Registers a notification handler.
    /// </summary>
    /// <param name="notificationType">The notification type.</param>
    /// <param name="handler">The notification handler.</param>
    internal void RegisterHandler(string notificationType, Action<JsonValue[]?> handler)
    {
        handlers.TryGetValue(notificationType, out var actions);
        if (actions == null)
        {
            actions = [];
            handlers[notificationType] = actions;
        }

        actions.Add((value) =>
        {
            var deserializedValue = value.Deserialize<JsonValue[]>();
            handler(deserializedValue);
        });
    }

    /// <summary>
    /// Register a query handler.
    /// </summary>
    /// <typeparam name="T">Query return type.</typeparam>
    /// <param name="queryType">The query type.</param>
    /// <param name="argTypes">The expected argument types.</param>
    /// <param name="respond">Produces the query response.</param>
    internal void RegisterQuery<T>(string queryType, Type[] argTypes, Func<object?[], T> respond)
    {
        queries[queryType] = (args) =>
        {
            if (args.Length != argTypes.Length)
            {
                return null;
            }

            var argsAndTypes = args.Zip(argTypes);
            foreach (var (argument, argType) in argsAndTypes)
            {
                if (argument.GetType() != argType)
                {
                    return null;
                }
            }

            return respond(args);
        };
    }

    /// <summary>
    /// JS bridge notify method (called from JavaScript).
    /// </summary>
    public void Notify(string payload)
    {
        using var span = Tracer.StartActiveSpan("KioskBridge.Notify");
        span.SetAttribute("kiosk.notification.payload_length", payload.Length);
        
        try
        {
            var notification = JsonSerializer.Deserialize<Notification>(payload);
            span.SetAttribute("kiosk.notification.type", notification.Type);
            handlers.TryGetValue(notification.Type, out var typeHandlers);
            span.SetAttribute("kiosk.notification.handler_count", typeHandlers?.Count ?? 0);
            
            foreach (var handler in typeHandlers ?? [])
            {
                handler((JsonElement)notification.Body);
            }
            
            span.SetStatus(global::OpenTelemetry.Trace.Status.Ok);
        }
        catch (Exception ex)
        {
            span.SetStatus(global::OpenTelemetry.Trace.Status.Error.WithDescription(ex.Message));
            span.SetAttribute("kiosk.error", ex.Message);
            span.SetAttribute("kiosk.error_type", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Called from host to notify client.
    /// </summary>
    /// <param name="type">The notification type.</param>
    /// <param name="body">Notification body.</param>
    internal void NotifyClient(string type, params object?[]? body)
    {
        using var span = Tracer.StartActiveSpan("KioskBridge.NotifyClient");
        span.SetAttribute("kiosk.notify_client.type", type);
        
        if (body == null)
        {
            span.SetAttribute("kiosk.notify_client.body_null", true);
            span.SetStatus(global::OpenTelemetry.Trace.Status.Ok);
            return;
        }
        
        span.SetAttribute("kiosk.notify_client.body_null", false);
        
        try
        {
            var notification = new Notification { Type = type, Body = body };
            var payload = JsonSerializer.Serialize(notification);
            span.SetAttribute("kiosk.notify_client.payload", payload);
            
            ClientNotification?.Invoke(this, payload);
            
            span.SetStatus(global::OpenTelemetry.Trace.Status.Ok);
        }
        catch (Exception ex)
        {
            span.SetStatus(global::OpenTelemetry.Trace.Status.Error.WithDescription(ex.Message));
            span.SetAttribute("kiosk.error", ex.Message);
            span.SetAttribute("kiosk.error_type", ex.GetType().Name);
            throw;
        }
    }

    /// <summary>
    /// Sends a serialized query to the host and returns the serialized response.
    /// </summary>
    /// <param name="payload">A serialized query.</param>
    /// <returns>Serialized query result. Null if there is no handler available to fulfill request.</returns>
    public async Task<string?> Query(string payload)
    {
        using var span = Tracer.StartActiveSpan("KioskBridge.Query");
        span.SetAttribute("kiosk.query.payload", payload);
        
        try
        {
            var query = JsonSerializer.Deserialize<Query>(payload, options);
            span.SetAttribute("kiosk.query.type", query.Type);
            span.SetAttribute("kiosk.query.body_count", query.Body?.Length ?? 0);
            
            queries.TryGetValue(query.Type, out var handler);
            if (handler == null)
            {
                span.SetAttribute("kiosk.query.handler_found", false);
                span.SetStatus(global::OpenTelemetry.Trace.Status.Error.WithDescription("No handler found for query"));
                return null;
            }
            
            span.SetAttribute("kiosk.query.handler_found", true);
            var responseObj = handler(query.Body ?? []);

            dynamic response = responseObj is Task ? await (dynamic)responseObj : responseObj;
            
            // Log response
            var responseJson = JsonSerializer.Serialize(response, options);
            span.SetAttribute("kiosk.query.response", responseJson);
            
            span.SetStatus(global::OpenTelemetry.Trace.Status.Ok);
            return responseJson;
        }
        catch (Exception ex)
        {
            span.SetStatus(global::OpenTelemetry.Trace.Status.Error.WithDescription(ex.Message));
            span.SetAttribute("kiosk.error", ex.Message);
            span.SetAttribute("kiosk.error_type", ex.GetType().Name);
            return null;
        }
    }
}
