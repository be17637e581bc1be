/*
 * Shared identifiers for the route engine: route-state Guids passed to SetRouteState, string codes
 * compared against block types, results and connection types, and the enums that validation
 * results carry.
 */
using System;
using BPMSoft.Core.DB;

namespace Talneren.Approval.Bpm.Workflow {
	public class Constants
	{
		/// <summary>
		/// Values passed to WorkflowUtils.SetRouteState as the manager starts, stops, resumes and
		/// ends a route.
		/// </summary>
		public static class RouteState {
			public static readonly Guid InProgress = new Guid("1f3c80a1-f38d-42b5-bb50-590716d6c488");
			public static readonly Guid NotStarted = new Guid("51f2f4d4-dfa2-4baf-8a40-fefdc51c20ad");
			public static readonly Guid Stoped = new Guid("6537273b-1e54-4b45-9de8-70dd88037d5f");
			public static readonly Guid Ended = new Guid("79fce50f-fd28-4202-8648-1b6be51d9524");
		}

		/// <summary>
		/// Result codes; HandleBlockCompletion maps approved to Positive and anything else to
		/// Negative.
		/// </summary>
		public static class BlockResult {
			public const string Positive = "positive";
			public const string Negative = "negative";
		}

		public static class BlockType {
			public const string Task = "task";
			public const string Process = "process";
			public const string Stop = "stop";
		}

		public static class ConnectionType {
			public const string Positive = "positive";
			public const string Negative = "negative";
			public const string Neutral = "neutral";
		}

		public enum ValidationError
		{
			Isolated,
			NoElements,
			NoId,
			NoName,
			WrongDuration,
			NoResult
		}

		public enum GlobalValidationError
		{
			Cycled,
			NoStartConnection
		}
	}
}
