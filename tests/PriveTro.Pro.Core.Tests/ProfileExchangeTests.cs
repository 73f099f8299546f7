/*
 * Round-trips profiles through ProfileExchange. Serialize writes an input profile, a buggy profile
 * and, optionally, app settings to JSON. TryParse returns null with an error message when the text
 * is not a profile. Apply copies only the chosen ImportPart groups into existing target objects.
 * The tests check which fields each part carries and which target fields stay untouched.
 */
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

public class ProfileExchangeTests
{
    /// <summary>
    /// Several values here differ from the defaults the second test asserts (FfbSprings 0.0,
    /// SteeringCenter 1500, FollowSteeringPercent 0), so a copied field can be told apart from an
    /// untouched one.
    /// </summary>
    private static (InputProfile Input, BuggyProfile Buggy) SourceProfile()
    {
        var input = new InputProfile
        {
            SteeringAxis = new AxisConfig { DeviceGuid = "wheel", AxisName = "X", Invert = true },
            ThrottleAxis = new AxisConfig { DeviceGuid = "pedals", AxisName = "Y" },
            MaxPowerPercentage = 70,
            FfbSprings = 0.4,
            HbrEnabled = true,
        };
        input.CameraServo.TravelSeconds = 1.6;
        input.CameraServo.FollowSteeringPercent = 50;
        input.CameraServo.LeftButton = new ButtonConfig { DeviceGuid = "wheel", ButtonIndex = 4 };
        var buggy = new BuggyProfile { Name = "Crawler", Notes = "3S only" };
        buggy.BuggyCalibration.SteeringCenter = 1520;
        return (input, buggy);
    }

    [Fact]
    public void ExportedProfileImportsIntoAnotherProfile()
    {
        var (input, buggy) = SourceProfile();
        var app = new AppConfig { SimSwayGain = 2.0, FpsAlertThreshold = 45, OutputFormat = "SBUS" };
        // The AppConfig argument puts app-level settings into the file; the second test serializes
        // without it.
        string json = ProfileExchange.Serialize(input, buggy, "1.4.2", new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc), app);

        var file = ProfileExchange.TryParse(json, out var error);
        Assert.Null(error);
        Assert.NotNull(file);
        Assert.Equal("Crawler", file.Name);

        var targetInput = new InputProfile();
        var targetBuggy = new BuggyProfile { Name = "Mine" };
        var targetApp = new AppConfig();
        // Passing every ImportPart value applies all groups. The target buggy keeps its own Name,
        // while Notes and the calibration are copied.
        ProfileExchange.Apply(file, Enum.GetValues<ImportPart>(), targetInput, targetBuggy, targetApp);

        Assert.Equal("wheel", targetInput.SteeringAxis.DeviceGuid);
        Assert.True(targetInput.SteeringAxis.Invert);
        Assert.Equal("pedals", targetInput.ThrottleAxis.DeviceGuid);
        Assert.Equal(70, targetInput.MaxPowerPercentage);
        Assert.Equal(0.4, targetInput.FfbSprings);
        Assert.True(targetInput.HbrEnabled);
        Assert.Equal(1.6, targetInput.CameraServo.TravelSeconds);
        Assert.Equal(4, targetInput.CameraServo.LeftButton.ButtonIndex);
        Assert.Equal(1520, targetBuggy.BuggyCalibration.SteeringCenter);
        Assert.Equal("3S only", targetBuggy.Notes);
        Assert.Equal("Mine", targetBuggy.Name);
        Assert.Equal(2.0, targetApp.SimSwayGain);
        Assert.Equal(45, targetApp.FpsAlertThreshold);
        Assert.Equal("SBUS", targetApp.OutputFormat);
        // The target never shares objects with the parsed package.
        Assert.NotSame(file.Input!.SteeringAxis, targetInput.SteeringAxis);
    }

    [Fact]
    public void ControlsImportTakesTheServoButtonsButKeepsItsMovement()
    {
        var (input, buggy) = SourceProfile();
        // Serialized without app settings; only Controls is applied below.
        var file = ProfileExchange.TryParse(ProfileExchange.Serialize(input, buggy, "1.4.2", DateTime.UtcNow), out _)!;
        var target = new InputProfile();
        target.CameraServo.TravelSeconds = 0.5;
        var targetBuggy = new BuggyProfile { Notes = "keep me" };

        ProfileExchange.Apply(file, new[] { ImportPart.Controls }, target, targetBuggy, new AppConfig());

        Assert.Equal("wheel", target.SteeringAxis.DeviceGuid);
        Assert.Equal(4, target.CameraServo.LeftButton.ButtonIndex);
        // Controls carries the servo's buttons, but TravelSeconds keeps the target's 0.5 and
        // FollowSteeringPercent stays 0, so servo movement settings are not part of Controls.
        Assert.Equal(0.5, target.CameraServo.TravelSeconds);
        Assert.Equal(0, target.CameraServo.FollowSteeringPercent);
        // A Controls-only import leaves FFB settings, buggy notes and calibration untouched.
        Assert.Equal(0.0, target.FfbSprings);
        Assert.Equal("keep me", targetBuggy.Notes);
        Assert.Equal(1500, targetBuggy.BuggyCalibration.SteeringCenter);
    }

    [Fact]
    public void FilesThatAreNotProfilesAreRefused()
    {
        var (input, buggy) = SourceProfile();
        string valid = ProfileExchange.Serialize(input, buggy, "1.4.2", DateTime.UtcNow);
        // Each entry is refused for a different reason: empty text, malformed JSON, a different
        // format id, a bare object with only a format and an empty input, and a valid profile made
        // 512 KiB larger by trailing spaces.
        string[] refused =
        {
            "",
            "{ broken",
            valid.Replace(ProfileExchange.FormatId, "other-format"),
            """{ "Format": "privetro-profile", "Input": {} }""",
            valid + new string(' ', 512 * 1024),
        };

        foreach (string json in refused)
        {
            Assert.Null(ProfileExchange.TryParse(json, out var error));
            // Every refusal must come with a non-empty message, not just a null result.
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
