namespace LorrovexDocs;

// Types that stand only in the signatures of members the document wire does not carry.

public sealed class LorrovexDocumentQuery;

public sealed class LorrovexVectorMatch;

public sealed class LorrovexPreparedQuery;

public sealed class LorrovexBoundingBox;

public sealed class LorrovexChangeRecord;

public sealed class LorrovexChangeCursor;

public sealed class LorrovexHotSetStatistics;

public sealed class LorrovexJournalCheckpointPolicy;

public sealed class LorrovexAggregationBucket;

public sealed class LorrovexCheckpointPhase;
