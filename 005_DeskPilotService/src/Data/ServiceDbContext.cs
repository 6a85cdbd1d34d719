/*
 * Defines the service's Entity Framework Core model, with one table recording the outcome of each
 * processed execution and one table of audit events. OnModelCreating sets each table's key and
 * caps the length of the stored result JSON, event type and details text.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace DeskPilot.Service.Data;

public sealed class ServiceDbContext : DbContext
{
    public ServiceDbContext(DbContextOptions<ServiceDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each access returns the context's own set through Set&lt;T&gt;(), so no backing field is
    /// kept.
    /// </summary>
    public DbSet<ProcessedExecutionEntity> ProcessedExecutions => Set<ProcessedExecutionEntity>();

    public DbSet<ServiceAuditEntity> AuditEvents => Set<ServiceAuditEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ProcessedExecutionEntity>(e =>
        {
            // Keying on ExecutionId lets each execution have at most one row, and a second insert
            // for the same id conflicts with the first.
            e.HasKey(x => x.ExecutionId);
            e.Property(x => x.ResultJson).HasMaxLength(4000);
        });

        modelBuilder.Entity<ServiceAuditEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.EventType).HasMaxLength(100);
            e.Property(x => x.Details).HasMaxLength(2000);
        });
    }
}

public sealed class ProcessedExecutionEntity
{
    public Guid ExecutionId { get; set; }
    public DateTimeOffset ProcessedAt { get; set; }
    public bool Success { get; set; }
    public string? ResultJson { get; set; }
}

public sealed class ServiceAuditEntity
{
    public Guid Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public required string EventType { get; set; }
    public string? Details { get; set; }
}
