/*
 * Activity record linking a document, its owner contact and an optional approval element; every
 * value except TemplateName is fixed at construction.
 */
namespace Talneren.Approval.Bpm
{
    using System;
    
    public class Activity : IActivity, IEntity
    {
        /// <summary>
        /// Result defaults to an empty string and element to null, so callers can omit both.
        /// </summary>
        public Activity(Guid id, IDocument document, IContact owner, string templateName, string result = "", IApprovalElement element = null)
        {
            Id = id;
            this.ApprovalElement = element;
            this.Document = document;
            Result = result;
            Owner = owner;
            TemplateName = templateName;
        }

        public Guid Id { get; }

        public IDocument Document { get; }

        public IApprovalElement ApprovalElement { get; }

        public IContact Owner { get; }

        public string Result { get; }

        /// <summary>
        /// The only settable property, so the template can be reassigned after creation.
        /// </summary>
        public string TemplateName { get; set; }
    }
}
