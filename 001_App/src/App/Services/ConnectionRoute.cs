using System.Runtime.CompilerServices;
using TorveNo.Shell.Core.Net;

namespace App.Services;

/// <summary>
/// 承载选定的连接路径及其说明.
/// </summary>
public sealed class ConnectionRoute : IEquatable<ConnectionRoute>
{
    /// <summary>
    /// Equality, hashing, cloning and deconstruction all read these two fields, so any field added
    /// here must be added to each of them.
    /// </summary>
    private ConnectionPath path;
    private string reason;

    /// <summary>
    /// 初始化 <see cref="ConnectionRoute"/> 类型的新实例.
    /// </summary>
    /// <param name="path">连接路径</param>
    /// <param name="reason">说明</param>
    public ConnectionRoute(ConnectionPath path, string reason)
    {
        this.path = path;
        this.reason = reason;
    }

    /// <summary>
    /// Equality also compares this type, so a route only equals another ConnectionRoute, never an
    /// instance of some other type with the same values.
    /// </summary>
    private Type EqualityContract => typeof(ConnectionRoute);

    /// <summary>
    /// 获取连接路径.
    /// </summary>
    public ConnectionPath GetPath() => path;

    /// <summary>
    /// 设置连接路径.
    /// </summary>
    /// <param name="value">连接路径</param>
    public void SetPath(ConnectionPath value)
    {
        path = value;
    }

    /// <summary>
    /// 获取说明.
    /// </summary>
    public string GetReason() => reason;

    /// <summary>
    /// 设置说明.
    /// </summary>
    /// <param name="value">说明</param>
    public void SetReason(string value)
    {
        reason = value;
    }

    /// <summary>
    /// 返回当前对象的字符串表示 便于日志 诊断和测试输出保持可读.
    /// </summary>
    /// <returns>处理后的结果文本</returns>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(nameof(ConnectionRoute));
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always separates the members from the
        // closing brace.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // formatting recurses deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(nameof(ConnectionPath));
        builder.Append(" = ");
        builder.Append(GetPath().ToString());
        builder.Append(", ");
        builder.Append("Reason");
        builder.Append(" = ");
        // The cast to object lets a null reason append nothing instead of failing.
        builder.Append((object?)GetReason());
        return true;
    }

    /// <summary>
    /// 判断两个实例是否不相等.
    /// </summary>
    public static bool operator !=(ConnectionRoute? left, ConnectionRoute? right) => !(left == right);

    /// <summary>
    /// 判断两个实例是否相等.
    /// </summary>
    public static bool operator ==(ConnectionRoute? left, ConnectionRoute? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    /// <summary>
    /// 返回当前实例的哈希值.
    /// </summary>
    /// <returns>处理后的结果对象</returns>
    public override int GetHashCode() => (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<ConnectionPath>.Default.GetHashCode(path)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(reason);
    /// <summary>
    /// 执行 equals.
    /// </summary>
    /// <param name="obj">obj</param>
    public override bool Equals(object? obj) => Equals(obj as ConnectionRoute);
    /// <summary>
    /// 执行 equals.
    /// </summary>
    /// <param name="other">other</param>
    public bool Equals(ConnectionRoute? other) => ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<ConnectionPath>.Default.Equals(path, other.path) && EqualityComparer<string>.Default.Equals(reason, other.reason));
    /// <summary>
    /// 克隆当前对象.
    /// </summary>
    /// <returns>新的 Connection Route 实例</returns>
    public ConnectionRoute Clone() => new ConnectionRoute(this);
    /// <summary>
    /// 初始化 <see cref="ConnectionRoute"/> 类型的新实例.
    /// </summary>
    /// <param name="original">original</param>
    private ConnectionRoute(ConnectionRoute original)
    {
        // Copies both fields and shares the reason string, which is fine because strings are
        // immutable.
        path = original.path;
        reason = original.reason;
    }
    /// <summary>
    /// 解构当前对象.
    /// </summary>
    /// <param name="path">连接路径</param>
    /// <param name="reason">说明</param>
    public void Deconstruct(out ConnectionPath path, out string reason)
    {
        path = GetPath();
        reason = GetReason();
    }
}
