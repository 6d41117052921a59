// Canvas side of EvnobexImageObjectDetector: loads and draws the image, hands its RGBA pixels
// to .NET, and draws the detections on the overlay canvas.
const images = new Map();

function fetchImage(src) {
    if (images.has(src)) return images.get(src);
    const promise = new Promise((resolve, reject) => {
        const img = new Image();
        img.crossOrigin = "anonymous";
        img.onload = () => resolve(img);
        img.onerror = () => { images.delete(src); reject(new Error(`Could not load image ${src}`)); };
        img.src = src;
    });
    images.set(src, promise);
    return promise;
}

export async function loadImage(canvas, overlay, src) {
    images.delete(src);
    const img = await fetchImage(src);
    return [img.naturalWidth, img.naturalHeight];
}

export async function renderOriginal(canvas, overlay, src) {
    const img = await fetchImage(src);
    canvas.width = img.naturalWidth;
    canvas.height = img.naturalHeight;
    overlay.width = img.naturalWidth;
    overlay.height = img.naturalHeight;
    canvas.getContext("2d").drawImage(img, 0, 0);
    clearDetections(overlay);
}

export function getPixels(canvas) {
    const data = canvas.getContext("2d").getImageData(0, 0, canvas.width, canvas.height).data;
    return new Uint8Array(data.buffer);
}

const colors = ["#e6194b", "#3cb44b", "#4363d8", "#f58231", "#911eb4", "#42d4f4", "#f032e6", "#bfef45"];

export function drawDetections(overlay, json) {
    const detections = JSON.parse(json);
    const ctx = overlay.getContext("2d");
    ctx.clearRect(0, 0, overlay.width, overlay.height);
    const lineWidth = Math.max(2, Math.round(overlay.width / 400));
    const fontSize = Math.max(12, Math.round(overlay.width / 60));
    ctx.font = `${fontSize}px sans-serif`;
    ctx.textBaseline = "top";
    for (const d of detections) {
        const color = colors[d.classId % colors.length];
        ctx.strokeStyle = color;
        ctx.lineWidth = lineWidth;
        ctx.strokeRect(d.x1, d.y1, d.x2 - d.x1, d.y2 - d.y1);
        const label = `${d.className} ${(d.confidence * 100).toFixed(1)}%`;
        const width = ctx.measureText(label).width + 6;
        const top = d.y1 >= fontSize + 4 ? d.y1 - fontSize - 4 : d.y1;
        ctx.fillStyle = color;
        ctx.fillRect(d.x1, top, width, fontSize + 4);
        ctx.fillStyle = "#fff";
        ctx.fillText(label, d.x1 + 3, top + 2);
    }
}

export function clearDetections(overlay) {
    overlay.getContext("2d").clearRect(0, 0, overlay.width, overlay.height);
}

export function downloadSnapshot(canvas, overlay, fileName) {
    const snapshot = document.createElement("canvas");
    snapshot.width = canvas.width;
    snapshot.height = canvas.height;
    const ctx = snapshot.getContext("2d");
    ctx.drawImage(canvas, 0, 0);
    ctx.drawImage(overlay, 0, 0);
    const link = document.createElement("a");
    link.download = fileName;
    link.href = snapshot.toDataURL("image/png");
    document.body.appendChild(link);
    link.click();
    link.remove();
}
