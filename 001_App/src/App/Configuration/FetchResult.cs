namespace App.Configuration;

/// <summary>名册拉取结果: 内容、错误与实际请求的地址。</summary>
public sealed record FetchResult(string? Content, string? Error, string? Url = null);
