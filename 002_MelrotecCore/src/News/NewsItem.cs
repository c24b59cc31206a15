using System.Globalization;

namespace Melrotec.Core.News;

/// <summary>Новость лаунчера: дата, заголовок, текст и ссылка.</summary>
public sealed record NewsItem(DateOnly Date, string Title, string Text, string Link)
{
    /// <summary>Дата в виде день.месяц.год.</summary>
    public string DateText => Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
}

/// <summary>Результат загрузки ленты новостей: итог и список новостей.</summary>
public sealed record NewsLoad(NewsResult Result, IReadOnlyList<NewsItem> Items)
{
    /// <summary>Лента недоступна, новостей нет.</summary>
    public static NewsLoad Down { get; } = new(NewsResult.Down, Array.Empty<NewsItem>());
    /// <summary>Лента испорчена, новостей нет.</summary>
    public static NewsLoad Bad { get; } = new(NewsResult.Bad, Array.Empty<NewsItem>());

    /// <summary>Итог загрузки верхним регистром.</summary>
    public string ReportValue => Result.ToString().ToUpperInvariant();
}
