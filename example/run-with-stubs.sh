#!/usr/bin/env bash
# Starts the example on http://127.0.0.1:5100 with both stand-ins: the OpenAI stand-in on :5101
# (key sk-local) and the model-hub stand-in on :5102, which serves example/models/hub.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p example/models/hub example/models/cache
trap 'kill 0' EXIT

dotnet run stubs/OpenAiStub.cs -- --key sk-local --urls http://127.0.0.1:5101 &
dotnet run stubs/ModelHubStub.cs -- "$PWD/example/models/hub" --urls http://127.0.0.1:5102 &
dotnet run --project example -- --urls http://127.0.0.1:5100 \
    --OpenAI:BaseUrl=http://127.0.0.1:5101/v1 \
    --Detection:ModelPath="$PWD/example/models/cache" \
    --Detection:CustomModelUri="http://127.0.0.1:5102/${DETECTION_MODEL:-Kalray/yolov8/resolve/main/yolov8n.onnx}"
