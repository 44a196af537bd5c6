/*
 * Holds update settings: Feed starts empty and Channel defaults to stable.
 */
namespace AiWorker.Core.Options;

public sealed class UpdateOptions
{
    public string Feed { get; set; } = "";
    public string Channel { get; set; } = "stable";
}
