/*
 * Holds the shapes a sweep reply is read into: the refreshed player state next to a result record
 * of what the sweep granted, including boxes, coin chests, gold, experience and the ticket count
 * left after it.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace TordeTec
{
    // Wire DTOs for the act-boss sweep; `state` nests the player snapshot.
    public sealed class ActBossSweepResponseDto
    {
        public ServerPlayerStateDto state;
        public ActBossSweepResultDto result;
    }

    public sealed class ActBossSweepResultDto
    {
        public int stage;
        public int difficulty;
        public int count;
        public int boxId;
        public int boxesAdded;
        public int ticketId;
        public int coinChestsGranted;
        public double goldGained;
        public long expGained;
        public long masteryExpGained;
        public long ticketsAfter;
    }
}
