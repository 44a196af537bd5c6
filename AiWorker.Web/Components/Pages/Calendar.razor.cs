/*
 * Maps this page to /kalendarz; its LoadAsync override finishes at once and loads nothing.
 */
using Microsoft.AspNetCore.Components;
using AiWorker.Web.Components.Shared;

namespace AiWorker.Web.Components.Pages;

[Route("/kalendarz")]
public partial class Calendar : PageBase
{
    protected override Task LoadAsync() => Task.CompletedTask;
}
