/*
 * Checks the desktop decision helpers for first-run setup, server removal feedback and offsite
 * autosave validation. Each test calls a static rule method with small hand-built inputs and
 * asserts the returned flag, text or problem field. No state is shared between the classes.
 */
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;
using Peldedex.Core.Updates;
using Peldedex.Desktop;

namespace Peldedex.Tests.Desktop;

public class FirstRunSetupRulesTests
{
    /// <summary>
    /// Columns are server count, completed, started and expected. With no servers, setup opens
    /// unless it was completed. With servers, it opens only when setup was started but not
    /// completed.
    /// </summary>
    [Theory]
    [InlineData(0, false, false, true)]
    [InlineData(3, false, false, false)]
    [InlineData(3, false, true, true)]
    [InlineData(0, true, true, false)]
    public void Setup_opens_by_itself_without_servers_or_when_left_unfinished(int servers, bool completed, bool started, bool expected) =>
        Assert.Equal(expected, FirstRunSetupRules.ShouldShowAutomatically(servers, completed, started));

    [Fact]
    public void An_update_that_can_be_applied_is_offered_and_one_that_cannot_falls_to_the_summary()
    {
        // Builds the same available-update result, differing only in whether it can be applied.
        // The reason text is what a refused update shows.
        PeldedexUpdateCheckResult Check(bool canApply) => new(PeldedexUpdateAvailability.Available,
            "1.0.0", "1.1.0", "https://updates.invalid/feed", DateTimeOffset.UtcNow, "Blocked here.", canApply, "token");

        Assert.Equal("1.1.0", FirstRunSetupRules.DescribePeldedexUpdate(false, Check(true)).UpdateToVersion);
        var refused = FirstRunSetupRules.DescribePeldedexUpdate(false, Check(false));
        Assert.Null(refused.UpdateToVersion);
        // The refusal reason is shown behind the product label.
        Assert.Equal("Peldedex update: Blocked here.", refused.Text);
        // With the first argument true, no version is offered even for an update that can be
        // applied.
        Assert.Null(FirstRunSetupRules.DescribePeldedexUpdate(true, Check(true)).UpdateToVersion);
    }
}

public class RemovalRulesTests
{
    [Fact]
    public void Deleted_copies_report_warns_on_any_problem_and_counts_otherwise()
    {
        var id = Guid.NewGuid();
        var places = new[] { new OffsiteDeletedPlace(OffsiteTargetKind.S3, 2) };

        // With no problems the text reports the count from the one place, 2 here, as a success.
        Assert.Equal(("Deleted 2 offsite copies of Alpha.", FeedbackKind.Success),
            RemovalRules.DeletedCopiesFeedback(new DeleteOffsiteServerCopiesResult(id, "Alpha", places, [])));
        Assert.Equal(FeedbackKind.Warning,
            RemovalRules.DeletedCopiesFeedback(new DeleteOffsiteServerCopiesResult(id, "Alpha", places, ["B2 refused."])).Kind);
    }

    [Fact]
    public void A_deleted_game_folder_wins_over_a_kept_one()
    {
        // Both flags are set at once, and the deleted message must win.
        var result = new RemoveBlockedServerResult(Guid.NewGuid(), "Alpha", 1, GameFolderDeleted: true, GameFolderKept: true);

        Assert.Equal("Alpha was removed with its game folder.", RemovalRules.RemovedBlockedFeedback(result));
    }
}

public class OffsiteAutosaveRulesTests
{
    /// <summary>
    /// Only the enabled flag, name, retention, key pair and saved-keys flag vary. The endpoint and
    /// region are fixed.
    /// </summary>
    private static OffsiteLocationInputs Inputs(bool on = true, string name = "", string keyId = "", string secret = "",
        string retention = "", bool savedKeys = false) =>
        new(on, name, "https://s3.invalid", "eu", retention, keyId, secret, savedKeys);

    [Fact]
    public void Bad_retention_is_an_error_before_anything_else()
    {
        // Retention 0 is reported even for a local drive with an empty name, so retention is
        // checked before the name. Waiting false marks it as an error rather than input still
        // being completed.
        OffsiteAutosaveRules.Problem? problem = OffsiteAutosaveRules.Check(OffsiteTargetKind.LocalDrive, Inputs(retention: "0"));

        Assert.Equal(OffsiteField.Retention, problem!.Field);
        Assert.False(problem.Waiting);
    }

    [Fact]
    public void Half_a_key_pair_waits_even_while_the_location_is_off()
    {
        // A key id without a secret points at Secret and waits, even though the location is
        // switched off.
        OffsiteAutosaveRules.Problem? problem = OffsiteAutosaveRules.Check(OffsiteTargetKind.BackblazeB2, Inputs(on: false, keyId: "k"));

        Assert.Equal(OffsiteField.Secret, problem!.Field);
        Assert.True(problem.Waiting);
    }

    [Fact]
    public void Saved_keys_let_a_blank_pair_through_and_a_folder_needs_only_its_path()
    {
        // With saved keys, a blank pair passes for a cloud kind. Without them the key id is
        // reported first, and a local drive with no name reports Name.
        Assert.Null(OffsiteAutosaveRules.Check(OffsiteTargetKind.BackblazeB2, Inputs(name: "bucket", savedKeys: true)));
        Assert.Equal(OffsiteField.KeyId, OffsiteAutosaveRules.Check(OffsiteTargetKind.S3, Inputs(name: "bucket"))!.Field);
        Assert.Equal(OffsiteField.Name, OffsiteAutosaveRules.Check(OffsiteTargetKind.LocalDrive, Inputs())!.Field);
    }
}
