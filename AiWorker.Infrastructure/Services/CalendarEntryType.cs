using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Services;

/// <summary>Kalendarz zespołu — wszystko, co ma datę i godzinę.</summary>
public enum CalendarEntryType { Event, Meeting, Task, Deadline, Other }
