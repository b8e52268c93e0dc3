namespace CyneFen.Web.Hubs;

/// <summary>
/// Public viewers get variable values only, keyed by variable id with the timestamp as text.
/// </summary>
public interface IPublicPlcHubService
{
    /// <summary>
    /// 변수 값 업데이트를 퍼블릭 그룹에 브로드캐스트
    /// </summary>
    /// <param name="variableId">변수 ID</param>
    /// <param name="value">변수 값</param>
    /// <param name="timestamp">업데이트 시간</param>
    Task SendVariableValueAsync(int variableId, object? value, string timestamp);
}
