/*
 * Names the selectable language-model backends: a local one, a remote one, or Claude.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

public enum AiProvider { Local, Remote, Claude }
