/*
 * Shared singleton holding job state by id and the first-in-first-out queue of ids the background
 * worker drains. Both collections are thread-safe.
 */
using System.Collections.Concurrent;
using AutopilotManager.Core.Models;

namespace AutopilotManager.Core.Services
{
    public class WindowsAutopilotManagerStateService
    {
        public ConcurrentDictionary<Guid, StateObject> State { get; } = new();

        public ConcurrentQueue<Guid> ProcessingQueue { get; } = new();
    }
}
