/*
 * Holds eight mutable settings fields behind get/set method pairs and gives them value semantics.
 * Equality, hashing, Clone and Deconstruct all cover the same eight fields, and ToString renders
 * them between label texts taken from Messages. Because the hash depends on every mutable field,
 * an instance must not be changed through a setter while it is a key in a hash-based collection,
 * or lookups will miss it.
 */
using Localization;

namespace App.Windowing;

internal sealed class OptionSet : IEquatable<OptionSet>
{
    private string key;

    private string value;

    private string label;

    private string prefix;

    private string suffix;

    private string note;

    private char separator;

    private bool enabled;

    /// <summary>
    /// Stores the arguments as given with no null checks; null strings are allowed and compare
    /// equal to each other in Equals.
    /// </summary>
    public OptionSet(
        string key,
        string value,
        string label,
        string prefix,
        string suffix,
        string note,
        char separator,
        bool enabled)
    {
        this.key = key;
        this.value = value;
        this.label = label;
        this.prefix = prefix;
        this.suffix = suffix;
        this.note = note;
        this.separator = separator;
        this.enabled = enabled;
    }

    /// <summary>
    /// Compared in Equals and mixed into the hash first. Because the class is sealed it is always
    /// typeof(OptionSet), so it never makes two instances unequal.
    /// </summary>
    private Type EqualityContract
    {
        get
        {
            return typeof(OptionSet);
        }
    }

    public string GetKey()
    {
        return key;
    }

    public void SetKey(string value)
    {
        key = value;
    }

    public string GetValue()
    {
        return value;
    }

    public void SetValue(string value)
    {
        this.value = value;
    }

    public string GetLabel()
    {
        return label;
    }

    public void SetLabel(string value)
    {
        label = value;
    }

    public string GetPrefix()
    {
        return prefix;
    }

    public void SetPrefix(string value)
    {
        prefix = value;
    }

    public string GetSuffix()
    {
        return suffix;
    }

    public void SetSuffix(string value)
    {
        suffix = value;
    }

    public string GetNote()
    {
        return note;
    }

    public void SetNote(string value)
    {
        note = value;
    }

    public char GetSeparator()
    {
        return separator;
    }

    public void SetSeparator(char value)
    {
        separator = value;
    }

    public bool GetEnabled()
    {
        return enabled;
    }

    public void SetEnabled(bool value)
    {
        enabled = value;
    }

    /// <summary>
    /// Output is Messages.HT() and Messages.L(), then the member list, a space and '}'.
    /// PrintMembers always returns true, so the space is always written.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append(Messages.HT());
        builder.Append(Messages.L());
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing when the stack is
        // nearly exhausted.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(Messages.Ht());
        // Appending a null string adds nothing, so a null field shows as an empty gap between its
        // neighbouring labels.
        builder.Append(GetKey());
        builder.Append(Messages.HU());
        builder.Append(GetValue());
        builder.Append(Messages.Hu());
        builder.Append(GetLabel());
        builder.Append(Messages.HV());
        builder.Append(GetPrefix());
        builder.Append(Messages.Hv());
        builder.Append(GetSuffix());
        builder.Append(Messages.HW());
        builder.Append(GetNote());
        builder.Append(Messages.Hw());
        builder.Append(GetSeparator().ToString());
        builder.Append(Messages.HX());
        builder.Append(GetEnabled().ToString());
        return true;
    }

    public static bool operator !=(OptionSet? left, OptionSet? right) => !(left == right);

    public static bool operator ==(OptionSet? left, OptionSet? right)
    {
        // The reference check makes two nulls equal; otherwise a null left side yields false and a
        // non-null one defers to Equals(OptionSet).
        return (object?)left == (object?)right || (left?.Equals(right) ?? false);
    }

    public override int GetHashCode()
    {
        // Folds the contract type and then the fields, in declaration order, as hash * -1521134295
        // + fieldHash, with null strings hashing as 0. Instances that are equal under Equals get
        // the same value.
        return (((((((global::System.Collections.Generic.EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.key)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.value)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.label)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.prefix)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.suffix)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.note)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<char>.Default.GetHashCode(this.separator)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.enabled);
    }

    public override bool Equals(object? obj)
    {
        // Any object that is not an OptionSet, including null, becomes null here and so compares
        // unequal.
        return this.Equals(obj as OptionSet);
    }

    public bool Equals(OptionSet? other)
    {
        // Strings compare ordinally and case-sensitively through the default comparer, so "a" and
        // "A" differ.
        return (object?)this == (object?)other || ((object?)other != null && this.EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.key, other.key) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.value, other.value) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.label, other.label) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.prefix, other.prefix) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.suffix, other.suffix) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.note, other.note) && global::System.Collections.Generic.EqualityComparer<char>.Default.Equals(this.separator, other.separator) && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.enabled, other.enabled));
    }

    public OptionSet Clone()
    {
        // Copies the eight fields into a new instance. The strings are shared, which is harmless
        // because strings are immutable, and later setters on either copy do not affect the other.
        return new OptionSet(this);
    }

    private OptionSet(OptionSet original)
    {
        this.key = original.key;
        this.value = original.value;
        this.label = original.label;
        this.prefix = original.prefix;
        this.suffix = original.suffix;
        this.note = original.note;
        this.separator = original.separator;
        this.enabled = original.enabled;
    }

    /// <summary>
    /// Outputs come in constructor order, so constructing and then positionally deconstructing
    /// round-trips the fields.
    /// </summary>
    public void Deconstruct(out string key, out string value, out string label, out string prefix, out string suffix, out string note, out char separator, out bool enabled)
    {
        key = GetKey();
        value = GetValue();
        label = GetLabel();
        prefix = GetPrefix();
        suffix = GetSuffix();
        note = GetNote();
        separator = GetSeparator();
        enabled = GetEnabled();
    }
}
