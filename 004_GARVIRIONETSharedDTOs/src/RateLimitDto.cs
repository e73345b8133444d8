/*
 * Describe a rate-limit policy whose fields all have defaults; with no arguments it is a fixed
 * window of 10 permits per 60 seconds, with a null Id and Name.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record RateLimitPolicyDto(
    string? Id = null,
    string? Name = null,
    RateLimitPolicyTypeDto Type = RateLimitPolicyTypeDto.FixedWindow,
    int PermitLimit = 10,
    int WindowSeconds = 60,
    int SegmentsPerWindow = 6,
    int TokensPerPeriod = 10,
    int ReplenishmentPeriodSeconds = 10,
    int QueueLimit = 0);

public enum RateLimitPolicyTypeDto
{
    FixedWindow,
    SlidingWindow,
    TokenBucket,
    Concurrency
}
