/*
 * Checks a device definition and returns a trimmed copy of it, or throws with every problem found.
 * ValidateAndNormalize first builds the normalized copy, then runs each check against that copy.
 * Each check writes into one shared dictionary keyed by field name, so a later check on the same
 * field replaces an earlier message. The caller gets either the normalized record or a
 * DeviceValidationException that holds all field errors at once, never a partial result.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Monitor.Application.Devices;

public static class DeviceDefinitionValidator
{
    /// <summary>
    /// The IO port must equal this exact value; there is no range.
    /// </summary>
    private const int TasIo233RPort = 10123;
    /// <summary>
    /// Channels are numbered from 1, so the valid range is 1 to 4 inclusive.
    /// </summary>
    private const int MaximumChannel = 4;

    public static DeviceDefinition ValidateAndNormalize(DeviceDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // Required text fields become empty strings when null, so later checks never see null.
        // Optional KVM fields become null when blank, so the MAC check can skip a MAC that was
        // never supplied.
        var normalized = definition with
        {
            DeviceCode = definition.DeviceCode?.Trim() ?? string.Empty,
            Site = definition.Site?.Trim() ?? string.Empty,
            Workshop = definition.Workshop?.Trim() ?? string.Empty,
            Line = definition.Line?.Trim() ?? string.Empty,
            IoIp = definition.IoIp?.Trim() ?? string.Empty,
            KvmIp = definition.KvmIp?.Trim() ?? string.Empty,
            KvmHostName = NormalizeOptional(definition.KvmHostName),
            KvmMacAddress = NormalizeOptional(definition.KvmMacAddress),
            KvmImageVersion = NormalizeOptional(definition.KvmImageVersion),
            KvmAppVersion = NormalizeOptional(definition.KvmAppVersion)
        };

        // Errors collect here instead of throwing at the first problem, so one call reports every
        // bad field.
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        Require(normalized.DeviceCode, nameof(DeviceDefinition.DeviceCode), errors);
        Require(normalized.Site, nameof(DeviceDefinition.Site), errors);
        Require(normalized.Workshop, nameof(DeviceDefinition.Workshop), errors);
        Require(normalized.Line, nameof(DeviceDefinition.Line), errors);
        // An empty IoIp or KvmIp fails TryParse, so a missing address gets the IPv4 message rather
        // than the required-field message.
        ValidateIpv4(normalized.IoIp, nameof(DeviceDefinition.IoIp), errors);
        ValidateIpv4(normalized.KvmIp, nameof(DeviceDefinition.KvmIp), errors);

        if (normalized.IoPort != TasIo233RPort)
        {
            errors[nameof(DeviceDefinition.IoPort)] = "TASIO233R端口必须为10123。";
        }

        if (normalized.ModbusUnitId is < 1 or > 247)
        {
            errors[nameof(DeviceDefinition.ModbusUnitId)] = "Modbus从站地址必须在1到247之间。";
        }

        // This is an exact double comparison: 10.0 passes, but 10.5 or 15 fails.
        if (normalized.AiRangeMaxVolt is not (10d or 20d or 30d))
        {
            errors[nameof(DeviceDefinition.AiRangeMaxVolt)] = "AI量程只允许10.0V、20.0V或30.0V。";
        }

        ValidateChannels(normalized, errors);
        // Runs even when AiRangeMaxVolt was rejected above, so the ON limit is then computed from
        // the rejected range value.
        ValidateThresholds(normalized, errors);
        ValidateMacAddress(normalized.KvmMacAddress, errors);

        if (errors.Count > 0)
        {
            throw new DeviceValidationException(errors);
        }

        return normalized;
    }

    /// <summary>
    /// Whitespace-only input trims to "" and is returned as null, the same as an absent value.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static void Require(string value, string field, IDictionary<string, string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            errors[field] = "此字段为必填项。";
        }
    }

    private static void ValidateIpv4(string value, string field, IDictionary<string, string> errors)
    {
        // TryParse also accepts IPv6 and shorthand such as "192.168.1", so the address family
        // check limits this to IPv4 and the round trip to the four dotted parts as stored.
        if (!IPAddress.TryParse(value, out var address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            address.ToString() != value)
        {
            errors[field] = "必须填写有效的IPv4地址。";
        }
    }

    /// <summary>
    /// Runs the range check first and the duplicate check second. For example, Red=5 and Yellow=5
    /// first get the range message, which is then replaced by the duplicate message on both fields.
    /// </summary>
    private static void ValidateChannels(DeviceDefinition definition, IDictionary<string, string> errors)
    {
        var channels = new[]
        {
            (definition.RedChannel, nameof(DeviceDefinition.RedChannel)),
            (definition.YellowChannel, nameof(DeviceDefinition.YellowChannel)),
            (definition.GreenChannel, nameof(DeviceDefinition.GreenChannel))
        };

        foreach (var (channel, fieldName) in channels)
        {
            if (channel is < 1 or > MaximumChannel)
            {
                errors[fieldName] = "AI通道必须在1到4之间。";
            }
        }

        // With only three channels, at most one value can repeat, so taking the first group that
        // has more than one member finds every duplicate.
        var duplicateChannel = channels
            .GroupBy(channel => channel.Item1)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicateChannel is not null)
        {
            foreach (var (_, fieldName) in duplicateChannel)
            {
                errors[fieldName] = "红黄绿通道不能重复。";
            }
        }
    }

    private static void ValidateThresholds(DeviceDefinition definition, IDictionary<string, string> errors)
    {
        // The range is in volts and the thresholds are in millivolts. For example, 20 V gives
        // 20000, so ON=20000 passes and ON=20001 fails.
        var maximumMillivolts = definition.AiRangeMaxVolt * 1000d;
        if (definition.OffThresholdMv < 0)
        {
            errors[nameof(DeviceDefinition.OffThresholdMv)] = "OFF阈值不能小于0mV。";
        }

        if (definition.OnThresholdMv <= definition.OffThresholdMv)
        {
            errors[nameof(DeviceDefinition.OnThresholdMv)] = "ON阈值必须大于OFF阈值。";
        }

        // This check runs after the ordering check, so an ON value that is both too low and over
        // the range keeps only this message.
        if (definition.OnThresholdMv > maximumMillivolts)
        {
            errors[nameof(DeviceDefinition.OnThresholdMv)] = "ON阈值不能超过当前AI量程。";
        }
    }

    private static void ValidateMacAddress(string? value, IDictionary<string, string> errors)
    {
        // A null MAC means it was left blank and is allowed; only a supplied value must parse.
        if (value is not null && !PhysicalAddress.TryParse(value, out _))
        {
            errors[nameof(DeviceDefinition.KvmMacAddress)] = "KVM MAC地址格式无效。";
        }
    }
}
