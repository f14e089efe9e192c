namespace PelnoFen.Core.Domain;

/// <summary>Информация о сервере Xtream Codes.</summary>
public sealed record ServerInfo(
    string Url,
    string Port,
    string HttpsPort,
    string Protocol,
    string Timezone,
    string TimeNow);
