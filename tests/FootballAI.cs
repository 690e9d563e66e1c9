// An enemy of the kind whose weight the moon caps (matched by its full type name).
namespace Kittenji.FootballEntity;

public sealed class FootballAI : EnemyAI { }
