// Downloads Detective Browser Companion: hands each download event to the native host
// com.ixvotro.downloadsdetective, which answers with the name to save under.
const HOST = 'com.ixvotro.downloadsdetective';
const browserName = navigator.userAgentData?.brands?.some((b) => b.brand === 'Microsoft Edge') ? 'Edge' : 'Chrome';

function send(message) {
  const full = { ...message, browser: browserName, extensionVersion: chrome.runtime.getManifest().version };
  return new Promise((resolve) => {
    chrome.runtime.sendNativeMessage(HOST, full, (reply) => {
      if (chrome.runtime.lastError) resolve({ ok: false, error: chrome.runtime.lastError.message });
      else resolve(reply || { ok: false });
    });
  });
}

chrome.runtime.onInstalled.addListener(() => {
  chrome.contextMenus.create({ id: 'move-original', title: 'Move original…', contexts: ['action'] });
  chrome.contextMenus.create({ id: 'open-app', title: 'Open Downloads Detective', contexts: ['action'] });
  send({ type: 'hello' });
});

chrome.runtime.onStartup.addListener(() => send({ type: 'hello' }));

chrome.downloads.onDeterminingFilename.addListener((item, suggest) => {
  send({ type: 'determineFilename', url: item.finalUrl || item.url, filename: item.filename, currentPath: item.filename })
    .then(async (reply) => {
      if (reply.ok && reply.filename) {
        if (reply.transactionId) await chrome.storage.local.set({ ['tx_' + item.id]: reply.transactionId });
        suggest({ filename: reply.filename, conflictAction: reply.conflictAction });
      } else {
        suggest();
      }
    });
  return true;
});

chrome.downloads.onChanged.addListener(async (delta) => {
  const state = delta.state?.current;
  if (state !== 'complete' && state !== 'interrupted') return;
  const key = 'tx_' + delta.id;
  const transactionId = (await chrome.storage.local.get(key))[key];
  await chrome.storage.local.remove(key);
  if (state === 'complete') {
    const [item] = await chrome.downloads.search({ id: delta.id });
    if (item) await chrome.storage.local.set({ lastCompletedPath: item.filename });
  }
  send({ type: state === 'complete' ? 'downloadComplete' : 'downloadInterrupted', transactionId });
});

chrome.contextMenus.onClicked.addListener(async (info) => {
  if (info.menuItemId === 'open-app') {
    send({ type: 'openApp' });
  } else if (info.menuItemId === 'move-original') {
    const { lastCompletedPath } = await chrome.storage.local.get('lastCompletedPath');
    send({ type: 'requestMove', path: lastCompletedPath || '' });
  }
});
