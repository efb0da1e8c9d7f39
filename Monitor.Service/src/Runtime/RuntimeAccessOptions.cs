/*
 * Carries an integration-mode flag and optional credentials as one immutable, value-compared
 * record.
 */
using Microsoft.Extensions.Configuration;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Monitor.Service.Runtime;

public sealed record RuntimeAccessOptions(bool IntegrationMode, string? IntegrationUsername, string? IntegrationPassword);
