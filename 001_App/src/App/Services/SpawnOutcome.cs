using System.Text;

namespace App.Services
{
    /// <summary>
    /// The outcome of one spawn: whether the game ran, the error when it did not, the replay's size,
    /// the game's exit code and a detail line.
    /// </summary>
    public readonly struct SpawnOutcome : System.IEquatable<SpawnOutcome>
    {
        private readonly bool _succeeded;

        private readonly string _error;

        private readonly long _replayBytes;

        private readonly int? _exitCode;

        private readonly string _detail;

        /// <summary>
        /// Detail stays null when no detail is passed, and ToString then appends nothing for it.
        /// </summary>
        public SpawnOutcome(bool succeeded, string error, long replayBytes, int? exitCode, string detail = null)
        { 
            _succeeded = succeeded;
            _error = error;
            _replayBytes = replayBytes;
            _exitCode = exitCode;
            _detail = detail;
        }

        public bool Succeeded
        {
            get => _succeeded;
            // Init accessors let with-expressions set single fields on this readonly struct.
            init => _succeeded = value;
        }

        public string Error
        {
            get => _error;
            init => _error = value;
        }

        public long ReplayBytes
        {
            get => _replayBytes;
            init => _replayBytes = value;
        }

        public int? ExitCode
        {
            get => _exitCode;
            init => _exitCode = value;
        }

        public string Detail
        {
            get => _detail;
            init => _detail = value;
        }

        /// <summary>
        /// Labels and braces come from Messages, so the text changes with the localized strings.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(Localization.Messages.RecordTypeName());
            builder.Append(Localization.Messages.OpenBrace());
            // PrintMembers always returns true, so the separating space is always written.
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(Localization.Messages.IsActiveField());
            // A bool prints as "True" or "False".
            builder.Append(Succeeded.ToString());
            builder.Append(Localization.Messages.LabelField());
            builder.Append(Error);
            builder.Append(Localization.Messages.OffsetField());
            builder.Append(ReplayBytes.ToString());
            builder.Append(Localization.Messages.PriorityField());
            // A null exit code prints as an empty string, since Nullable<int>.ToString() gives ""
            // when there is no value.
            builder.Append(ExitCode.ToString());
            builder.Append(Localization.Messages.NoteField());
            builder.Append(Detail);
            return true;
        }

        public static bool operator !=(SpawnOutcome left, SpawnOutcome right)
        {
            // Defined through ==, so the two operators never disagree.
            return !(left == right);
        }

        public static bool operator ==(SpawnOutcome left, SpawnOutcome right)
        {
            // Strings compare ordinally and case-sensitively, and a null string does not equal an
            // empty one.
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Covers the same five fields as Equals, so equal records hash alike. Null strings
            // hash through the default comparer without throwing.
            return (((System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(_succeeded) * -1521134295
                      + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_error)) * -1521134295
                     + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(_replayBytes)) * -1521134295
                    + System.Collections.Generic.EqualityComparer<int?>.Default.GetHashCode(_exitCode)) * -1521134295
                   + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_detail);
        }

        public override bool Equals(object obj)
        {
            // Null or any other type gives false.
            return obj is SpawnOutcome other && Equals(other);
        }

        public bool Equals(SpawnOutcome other)
        {
            return System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_succeeded, other._succeeded) &&
                   System.Collections.Generic.EqualityComparer<string>.Default.Equals(_error, other._error) &&
                   System.Collections.Generic.EqualityComparer<long>.Default.Equals(_replayBytes, other._replayBytes) &&
                   System.Collections.Generic.EqualityComparer<int?>.Default.Equals(_exitCode, other._exitCode) &&
                   System.Collections.Generic.EqualityComparer<string>.Default.Equals(_detail, other._detail);
        }

        /// <summary>
        /// The order matches the constructor's, so var (ok, error, bytes, code, detail) = outcome
        /// works.
        /// </summary>
        public void Deconstruct(out bool succeeded, out string error, out long replayBytes, out int? exitCode, out string detail)
        {
            succeeded = Succeeded;
            error = Error;
            replayBytes = ReplayBytes;
            exitCode = ExitCode;
            detail = Detail;
        }

    }
}
