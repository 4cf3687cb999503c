// A tela do Resenha: fala com o programa só pelo window.chrome.webview.
var pedidos = {}, seq = 0, escolhida = null;

function $(id) { return document.getElementById(id); }

// manda {id, rota, corpo}; a resposta volta como {id, resp} ou {id, erro}
function pedir(rota, corpo) {
  return new Promise(function (ok, falha) {
    var id = ++seq;
    pedidos[id] = { ok: ok, falha: falha };
    window.chrome.webview.postMessage({ id: id, rota: rota, corpo: corpo || {} });
  });
}

window.chrome.webview.addEventListener('message', function (e) {
  var m = e.data, p = pedidos[m.id];
  if (!p) return;
  delete pedidos[m.id];
  if (m.erro != null) p.falha(m.erro); else p.ok(m.resp);
});

function avisar(erro) { $('aviso').textContent = erro || ''; }

function oi() {
  pedir('/oi').then(function (r) {
    $('versao').textContent = 'versão ' + r.a;
    if (r.nova) { $('nova').textContent = 'Baixar a versão ' + r.nova; $('nova').hidden = false; }
  }, avisar);
}

function componente() {
  pedir('/componente').then(function (r) {
    $('componente').textContent = r.pronto ? 'ffmpeg pronto' : 'Falta o ffmpeg';
    $('instalar').hidden = r.pronto;
  }, avisar);
}

function janelas() {
  pedir('/janelas').then(function (r) {
    var lista = $('janelas');
    lista.textContent = '';
    r.janelas.forEach(function (j) {
      var d = document.createElement('div'), img = document.createElement('img'), t = document.createElement('div'), a = document.createElement('small');
      d.className = 'janela' + (j.hwnd === escolhida ? ' escolhida' : '');
      if (j.foto) img.src = j.foto;
      t.textContent = j.titulo;
      a.textContent = j.app;
      d.append(img, t, a);
      d.onclick = function () {
        escolhida = j.hwnd;
        Array.prototype.forEach.call(lista.children, function (c) { c.classList.remove('escolhida'); });
        d.classList.add('escolhida');
      };
      lista.appendChild(d);
    });
  }, avisar);
}

function estado() {
  pedir('/estado').then(function (r) {
    $('estado').textContent = (r.no_ar ? 'No ar há ' + r.segundos + ' s' : 'Fora do ar') +
      (r.codificador ? ' · ' + r.codificador : '') + (r.erro ? ' · ' + r.erro : '');
  }, avisar);
}

$('nova').onclick = function () { pedir('/baixar-nova').catch(avisar); };
$('instalar').onclick = function () {
  $('componente').textContent = 'Instalando o ffmpeg…';
  pedir('/instalar').then(function (r) { avisar(r.erro); componente(); }, avisar);
};
$('ler').onclick = janelas;
$('transmitir').onclick = function () {
  if (!escolhida) { avisar('Escolha uma janela.'); return; }
  var corpo = { hwnd: escolhida, whip: $('whip').value, altura: +$('altura').value, fps: +$('fps').value };
  if ($('ver').value.trim()) corpo.ver = $('ver').value;
  avisar('');
  pedir('/transmitir', corpo).then(estado, avisar);
};
$('parar').onclick = function () { pedir('/parar').then(estado, avisar); };

oi();
componente();
janelas();
setInterval(estado, 1500);
