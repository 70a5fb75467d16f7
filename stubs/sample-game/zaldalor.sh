#!/bin/sh
# Stand-in for the game (not part of the product): follows the LaunchHealth protocol by writing the health
# marker the launcher waits for, then keeps running for a while.
# ZALDALOR_SAMPLE_CRASH=1 (in the launcher's environment) makes it exit at once without the marker.
if [ "${ZALDALOR_SAMPLE_CRASH:-0}" = "1" ]; then
  echo "sample game: crashing on purpose" >&2
  exit 1
fi
printf '{"nonce":"%s","version":"%s"}' "$ZALDALOR_LAUNCH_NONCE" "$ZALDALOR_GAME_VERSION" > "$ZALDALOR_HEALTH_FILE"
echo "sample game $ZALDALOR_GAME_VERSION is up"
sleep "${ZALDALOR_SAMPLE_SECONDS:-30}"
