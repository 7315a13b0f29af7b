/*
 * Holds one process-wide tracer provider that batch-exports spans over OTLP HTTP/protobuf to an
 * endpoint set at run time. UpdateOtlpEndpoint rebuilds that provider under a static lock,
 * disposing the old one first. GetTracer serves tracers from the current provider, or from a
 * lazily built no-op provider until a build has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace DrasaTra.OpenTelemetry;

public sealed class OpenTelemetryManager
{
    private const string ServiceNamespace = "solrivia";
    private const string ServiceName = "drasatra";

    private TracerProvider? _tracerProvider;

    private TracerProvider? _noOpTracerProvider;

    /// <summary>
    /// Set only after CreateProviders completes inside UpdateOtlpEndpoint, and cleared at the start
    /// of every rebuild.
    /// </summary>
    private bool _isOtelInitialized;

    /// <summary>
    /// Lazy creates the single instance on first access, with thread-safe initialization by
    /// default.
    /// </summary>
    public static OpenTelemetryManager Instance => _instance.Value;

    private OpenTelemetryManager()
    {
    }

    public void UpdateOtlpEndpoint(string host, int port, string path)
    {
        var endpoint = $"https://{host}:{port}{path}";

        lock (_lock)
        {
            CreateProviders(endpoint);
            _isOtelInitialized = true;
        }
    }

    public Tracer GetTracer()
    {
        if (_tracerProvider != null)
            return _tracerProvider.GetTracer(ServiceName, ServiceVersion);

        // No endpoint was provided, or the last one failed to build: return NoOp tracer
        if (!_isOtelInitialized)
            return (_noOpTracerProvider ??= Sdk.CreateTracerProviderBuilder().Build()).GetTracer(ServiceName, ServiceVersion);

        throw new InvalidOperationException("Failed to initialize OpenTelemetry tracer provider");
    }

    /// <summary>
    /// Exceptions thrown while disposing are swallowed, and the reference is not cleared here.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            try
            {
                _tracerProvider?.Dispose();
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    private void CreateProviders(string endpoint)
    {
        // Calling Dispose here re-enters the lock already held by UpdateOtlpEndpoint, which
        // Monitor allows for the same thread.
        Dispose();
        // Nothing disposed stays in use if the build below throws.
        _tracerProvider = null;
        _isOtelInitialized = false;

        // If Build throws, the exception leaves UpdateOtlpEndpoint with no provider and the flag
        // false, so GetTracer falls back to no-op. Only spans from an ActivitySource named
        // ServiceName are exported.
        _tracerProvider = Sdk.CreateTracerProviderBuilder()
            .SetResourceBuilder(
                ResourceBuilder.CreateDefault()
                    .AddService(serviceName: ServiceName, serviceVersion: ServiceVersion)
                    .AddAttributes(new Dictionary<string, object>
                    {
                        ["service.name"] = ServiceName,
                        ["service.version"] = ServiceVersion,
                        ["service.namespace"] = ServiceNamespace,
                        ["service.instance.id"] = ServiceInstanceId,
                        ["deployment.environment"] = DeploymentEnvironment,
                    })
            )
            .AddOtlpExporter(options =>
            {
                options.Endpoint = new Uri(endpoint);
                options.Protocol = OtlpExportProtocol.HttpProtobuf;
                options.ExportProcessorType = ExportProcessorType.Batch;
            })
            .AddSource(ServiceName)
            .Build();
    }

    private static readonly Lazy<OpenTelemetryManager>
        _instance = new(() => new OpenTelemetryManager());

    private static readonly object _lock = new();

    private static readonly string DeploymentEnvironment = GetEnvironmentName();

    private static string ServiceVersion = GetAssemblyVersion();

    private static readonly string ServiceInstanceId = Environment.MachineName;

    private static string GetEnvironmentName()
    {
        return "production";
    }

    private static string GetAssemblyVersion()
    {
        try
        {
            // Falls back to "unknown" when the assembly has no version or reading it throws.
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }
}
