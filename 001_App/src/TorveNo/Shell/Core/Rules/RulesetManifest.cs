/*
 * Holds the ruleset catalog read from JSON: the search roots for fragments and modes, plus the
 * fragment and mode definitions, each looked up by id. Properties absent from the JSON keep the
 * defaults set here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Localization;

namespace TorveNo.Shell.Core.Rules
{
    public sealed class RulesetManifest
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; init; } = 1;

        [JsonPropertyName("fragment_roots")]
        public IReadOnlyList<string> FragmentRoots { get; init; } = new[] { Messages.Dm(), Messages.DN() };

        [JsonPropertyName("mode_roots")]
        public IReadOnlyList<string> ModeRoots { get; init; } = new[] { Messages.Dn(), Messages.DO() };

        [JsonPropertyName("fragments")]
        public IReadOnlyList<RulesetFragment> Fragments { get; init; } = Array.Empty<RulesetFragment>();

        [JsonPropertyName("modes")]
        public IReadOnlyList<GameModeDefinition> Modes { get; init; } = Array.Empty<GameModeDefinition>();

        /// <summary>
        /// Ids compare case-insensitively; with duplicate ids the first one listed wins, and null
        /// is returned when nothing matches.
        /// </summary>
        public RulesetFragment? FindFragment(string id)
        {
            return Fragments.FirstOrDefault(fragment => string.Equals(fragment.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public GameModeDefinition? FindMode(string id)
        {
            return Modes.FirstOrDefault(mode => string.Equals(mode.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
