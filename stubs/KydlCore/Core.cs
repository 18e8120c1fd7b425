// Stand-in for the maker's core library, part KydlCore.Core: features and their registry,
// operation results, the clock interface and the command dispatcher.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KydlCore.Core
{
    public enum ResponseStatus { Success, Rejected, Error }

    public class OperationResponse
    {
        protected OperationResponse(ResponseStatus status, string reason) { Status = status; Reason = reason ?? ""; }
        public ResponseStatus Status { get; }
        public string Reason { get; }
        public bool IsSuccess => Status == ResponseStatus.Success;
        public static OperationResponse Success(string reason) => new OperationResponse(ResponseStatus.Success, reason);
        public static OperationResponse Rejected(string reason) => new OperationResponse(ResponseStatus.Rejected, reason);
        public static OperationResponse Error(string reason) => new OperationResponse(ResponseStatus.Error, reason);
        public override string ToString() => $"{Status}: {Reason}";
    }

    public sealed class OperationResponse<T> : OperationResponse
    {
        private OperationResponse(ResponseStatus status, T value, string reason) : base(status, reason) { Value = value; }
        public T Value { get; }
        public static OperationResponse<T> Success(T value, string reason) => new OperationResponse<T>(ResponseStatus.Success, value, reason);
        public new static OperationResponse<T> Rejected(string reason) => new OperationResponse<T>(ResponseStatus.Rejected, default, reason);
        public override string ToString() => IsSuccess ? $"{Status}: {Value} ({Reason})" : base.ToString();
    }

    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    public interface IClock
    {
        float Now { get; }
    }

    /// <summary>Holds a mod's features and starts or stops them as their switches say.</summary>
    public sealed class FeatureRegistry
    {
        private readonly List<IFeature> _features = new List<IFeature>();
        private readonly HashSet<string> _running = new HashSet<string>();
        private readonly Action<string> _trace;

        public FeatureRegistry(Action<string> trace) { _trace = trace; }

        public int Count => _features.Count;
        public IReadOnlyList<IFeature> All => _features;
        public bool IsRunning(string id) => _running.Contains(id);

        public OperationResponse Add(IFeature feature)
        {
            IFeature there = _features.FirstOrDefault(f => f.Id == feature.Id);
            if (there != null) return OperationResponse.Rejected($"feature id '{feature.Id}' is taken by {there.GetType().Name}");
            _features.Add(feature);
            _trace?.Invoke($"FeatureRegistry: added '{feature.Id}' ({_features.Count} feature(s))");
            return OperationResponse.Success($"added '{feature.Id}'");
        }

        /// <summary>Starts each enabled feature that is not running, stops each running one that is no longer enabled.</summary>
        public OperationResponse Refresh()
        {
            var done = new List<string>();
            var failed = new List<string>();
            foreach (IFeature f in _features)
            {
                bool on = f.IsEnabled(), running = IsRunning(f.Id);
                if (on == running) continue;
                if (Switch(f, on)) done.Add((on ? "started " : "stopped ") + f.Id);
                else failed.Add((on ? "start of " : "stop of ") + f.Id + " failed");
            }
            return Result(done, failed);
        }

        public OperationResponse StopAll()
        {
            var done = new List<string>();
            var failed = new List<string>();
            foreach (IFeature f in _features.Where(f => IsRunning(f.Id)).Reverse().ToList())
            {
                if (Switch(f, false)) done.Add("stopped " + f.Id);
                else failed.Add("stop of " + f.Id + " failed");
            }
            return Result(done, failed);
        }

        private bool Switch(IFeature f, bool on)
        {
            bool ok = on ? f.Start() : f.Stop();
            if (on && ok) _running.Add(f.Id);
            if (!on) _running.Remove(f.Id);
            return ok;
        }

        private OperationResponse Result(List<string> done, List<string> failed)
        {
            string text = done.Count + failed.Count == 0 ? "nothing to change" : string.Join(", ", done.Concat(failed));
            _trace?.Invoke("FeatureRegistry: " + text);
            return failed.Count > 0 ? OperationResponse.Error(text) : OperationResponse.Success(text);
        }
    }

    /// <summary>Runs named commands; a mod registers none here yet.</summary>
    public sealed class CommandDispatcher
    {
        private readonly Action<string> _trace;
        public CommandDispatcher(Action<string> trace) { _trace = trace; }
    }
}
