namespace Launcher.Core.Minecraft;

/// <summary>
/// Описание изменения сервера игры
/// </summary>
/// <param name="InstanceId">Идентификатор игровой конфигурации</param>
/// <param name="ServerAddress">Адрес сервера</param>
public sealed record GameServerChangedEventArgs(string InstanceId, string ServerAddress);
