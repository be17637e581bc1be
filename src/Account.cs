/*
 * Account entity carrying only a Guid identity, fixed at construction.
 */
namespace Talneren.Approval.Bpm
{
    using System;

    public class Account : IEntity
    {
        public Account(Guid id) => this.Id = id;

        public Guid Id { get; }
    }
}
