(function () {
  var c = window.GALSALIA_CONTEXT || {}, d = window.GALSALIA_DATA || {}, m = document.getElementById("guide");
  function add(tag, text, parent) { var e = document.createElement(tag); e.textContent = text; (parent || m).appendChild(e); return e; }
  add("h1", d.title || "Galsalia");
  add("p", "工作区：" + (c.Workspace || "") + " · 技能 V" + (c.SkillVersion || "") + " · 应用 " + (c.AppVersion || ""));
  var list = add("ol", "");
  (d.steps || []).forEach(function (s) { var li = add("li", "", list); add("strong", s.title, li); add("p", s.text, li); });
})();
