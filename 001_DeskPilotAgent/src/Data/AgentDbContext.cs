/*
 * Entity Framework Core context that maps stored commands and their execution history to two
 * tables. It caps string column lengths and requires a command name. Commands are indexed by
 * RemoteAlias for lookups by alias.
 */
using Microsoft.EntityFrameworkCore;

namespace DeskPilot.Agent.Data;

public sealed class AgentDbContext : DbContext
{
    public AgentDbContext(DbContextOptions<AgentDbContext> options)
        : base(options)
    {
    }

    public DbSet<LocalCommandEntity> Commands => Set<LocalCommandEntity>();

    public DbSet<LocalHistoryEntity> History => Set<LocalHistoryEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<LocalCommandEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).HasMaxLength(200).IsRequired();
            e.Property(x => x.RemoteAlias).HasMaxLength(200);
            e.Property(x => x.TargetPath).HasMaxLength(1024);
            e.Property(x => x.Arguments).HasMaxLength(1024);
            e.Property(x => x.WorkingDirectory).HasMaxLength(1024);
            // The index is not unique, so several commands may share one alias or have none.
            e.HasIndex(x => x.RemoteAlias);
        });

        modelBuilder.Entity<LocalHistoryEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.CommandName).HasMaxLength(200);
            e.Property(x => x.Source).HasMaxLength(100);
            e.Property(x => x.ErrorMessage).HasMaxLength(2000);
        });
    }
}
