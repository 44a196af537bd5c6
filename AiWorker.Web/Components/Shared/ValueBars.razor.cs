/*
 * Declares a shared component's parameters: stat values, a colour string and text for the empty
 * case.
 */
using Microsoft.AspNetCore.Components;
using AiWorker.Infrastructure.Services;

namespace AiWorker.Web.Components.Shared;

public partial class ValueBars : ComponentBase
{
    /// <summary>
    /// Defaults to an empty array, so the component has a list to read when the parent supplies
    /// none.
    /// </summary>
    [Parameter] public IReadOnlyList<StatValue> Values { get; set; } = Array.Empty<StatValue>();
    [Parameter] public string Color { get; set; } = "#1f5f8b";
    [Parameter] public string Empty { get; set; } = "Brak danych.";
}
