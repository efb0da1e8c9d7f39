/*
 * Checks that device definition validation trims fields and turns blank optional fields into null.
 * It also checks that every field error is collected into one map keyed by field name, and that
 * the ON threshold is bounded by the AI range.
 */
using Monitor.Application.Devices;

namespace Monitor.Tests.Application;

public sealed class DeviceDefinitionValidatorTests
{
    /// <summary>
    /// Valid is the baseline that passes validation; the tests change single fields with 'with' so
    /// that each failure has one cause.
    /// </summary>
    public static DeviceDefinition Valid(string code = "D1", string ioIp = "127.0.0.2", string kvmIp = "127.0.0.3") => new(
        code, "Site", "WS1", "L1", ioIp, 10123, 1, 10, kvmIp, null, null, null, null, 1, 2, 3, 2000, 1000);

    [Fact]
    public void A_valid_definition_comes_back_trimmed_with_blank_optionals_as_null()
    {
        var normalized = DeviceDefinitionValidator.ValidateAndNormalize(
            Valid(code: " D1 ") with { KvmHostName = "  ", KvmMacAddress = " 00-11-22-33-44-55 " });

        Assert.Equal("D1", normalized.DeviceCode);
        Assert.Null(normalized.KvmHostName);
        Assert.Equal("00-11-22-33-44-55", normalized.KvmMacAddress);
    }

    [Fact]
    public void Every_field_error_is_reported_together()
    {
        var invalid = Valid() with
        {
            Site = " ",
            IoIp = "::1",
            KvmIp = "127.0.3",
            IoPort = 502,
            ModbusUnitId = 0,
            AiRangeMaxVolt = 10.5,
            GreenChannel = 1,
            OnThresholdMv = 900,
            KvmMacAddress = "not-a-mac"
        };

        var errors = Assert.Throws<DeviceValidationException>(() => DeviceDefinitionValidator.ValidateAndNormalize(invalid)).Errors;

        // RedChannel is expected although it is unchanged: setting GreenChannel to 1 makes two
        // channels clash, and the clash is reported against both fields.
        Assert.Equal(
            new[] { "AiRangeMaxVolt", "GreenChannel", "IoIp", "IoPort", "KvmIp", "KvmMacAddress", "ModbusUnitId", "OnThresholdMv", "RedChannel", "Site" },
            errors.Keys.Order());
    }

    [Fact]
    public void The_on_threshold_may_not_exceed_the_ai_range()
    {
        var errors = Assert.Throws<DeviceValidationException>(() =>
            DeviceDefinitionValidator.ValidateAndNormalize(Valid() with { OnThresholdMv = 10001 })).Errors;

        // 10001 mV is just past the 10 V range that Valid uses. The message text is compared
        // exactly, so rewording it breaks this test.
        Assert.Equal("ON阈值不能超过当前AI量程。", errors["OnThresholdMv"]);
    }
}
