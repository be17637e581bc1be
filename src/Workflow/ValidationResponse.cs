/*
 * Result of validating a route: per-block error lists plus route-wide errors.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talneren.Approval.Bpm.Workflow
{
	public class ValidationResponse
	{
		/// <summary>
		/// True if any route-wide error exists or any block entry carries an error; block entries
		/// with empty lists do not count.
		/// </summary>
		public bool HasErrors => GlobalErrors.Any() || Results.Any(r => r.Errors.Any());
		public List<ValidationResult> Results { get; set; } = new List<ValidationResult>();
		public List<Constants.GlobalValidationError> GlobalErrors { get; set; } = new List<Constants.GlobalValidationError>();
	}

	public class ValidationResult
	{
		public string BlockId { get; set; }
		public string BlockName { get; set; }
		public List<Constants.ValidationError> Errors { get; set; } = new List<Constants.ValidationError>();
	}
}
