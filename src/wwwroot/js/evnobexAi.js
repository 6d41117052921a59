// Browser side of the proxy clients: each call POSTs the request record as JSON to the proxy
// endpoint on the page's origin, with the page's cookies, and returns the response's JSON.
async function post(path, request) {
    const response = await fetch(`/api/evnobex-ai/${path}`, {
        method: "POST",
        credentials: "same-origin",
        headers: { "Content-Type": "application/json" },
        body: JSON.stringify(request),
    });
    return await response.json();
}

export function generateText(request) {
    return post("text", request);
}

export function describeImages(request) {
    return post("vision", request);
}

export function generateImage(request) {
    return post("image", request);
}
