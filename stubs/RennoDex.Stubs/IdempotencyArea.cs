// Stands in for the RennoDex API's idempotency keys: a mobile action sent again under the same operation id gets the first answer.
using System.Text.Json;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    /// <summary>The accepted answers by operation id.</summary>
    public Dictionary<string, IResult> Answers { get; } = [];

    /// <summary>Call under <see cref="Gate"/>. Runs the action unless the body's operation id (operationId, else lifecycleOperationId, else
    /// clientOrderId) was accepted before, in which case the stored answer is given again; refusals are not stored.</summary>
    public IResult Idempotent(JsonElement body, Func<IResult> action)
    {
        var id = new[] { "operationId", "lifecycleOperationId", "clientOrderId" }.Select(name => KostKassaArea.Text(body, name)).FirstOrDefault(text => text.Length > 0);
        if (id is not null && Answers.TryGetValue(id, out var answer)) return answer;
        var result = action();
        if (id is not null && result is IStatusCodeHttpResult { StatusCode: null or (>= 200 and < 300) }) Answers[id] = result;
        return result;
    }
}
