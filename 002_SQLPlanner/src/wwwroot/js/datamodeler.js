/* Data Modeler page (Views/DataModeler/Index): draws the user's model with vis-network and calls the
   DataModelerController endpoints (answers are camelCase). The page loads this file in <head>, before
   jQuery, so it starts on DOMContentLoaded and talks to the server with fetch. */
var Modeler = (function () {
    'use strict';
    var base = '/DataModeler/';
    var ENGINES = [['SqlServer', 'Microsoft SQL Server', 1433], ['MySql', 'MySQL', 3306], ['MariaDb', 'MariaDB', 3306],
        ['PerconaMySql', 'Percona Server for MySQL', 3306], ['AuroraMySql', 'Amazon Aurora MySQL', 3306], ['RdsMySql', 'Amazon RDS for MySQL', 3306],
        ['RdsMariaDb', 'Amazon RDS for MariaDB', 3306], ['AzureMySql', 'Azure Database for MySQL', 3306], ['CloudSqlMySql', 'Google Cloud SQL for MySQL', 3306],
        ['HeatWaveMySql', 'Oracle MySQL HeatWave', 3306], ['TiDb', 'TiDB', 4000], ['PostgreSql', 'PostgreSQL', 5432], ['Oracle', 'Oracle Database', 1521]];
    var ENGINE_OPTS = ENGINES.map(function (e) { return [e[0], e[1]]; });
    var CARDS = ['OneToMany', 'OneToOne', 'OneToZeroOrOne', 'OneToOneOrMany'];
    var CASES = ['Any', 'Pascal', 'Camel', 'Snake', 'Upper', 'Lower'];
    var pid = 0, model = null, views = [], groups = [], projects = [];
    var network = null, nodes = null, mode = 'edit', linkFrom = null;

    // ------------------------------------------------------------ requests and small helpers

    function $id(id) { return document.getElementById(id); }
    function esc(s) {
        return String(s == null ? '' : s).replace(/[&<>"]/g, function (c) { return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]; });
    }
    function answer(r) {
        if (!r.ok) throw new Error('Request failed: ' + r.status + ' ' + r.url);
        return r.json();
    }
    function fail(e) { say({ success: false, message: e.message }); return null; }
    function get(action, q) { return fetch(base + action + '?' + new URLSearchParams(q || {})).then(answer).catch(fail); }
    function post(action, fields) {
        var body = new URLSearchParams();
        Object.keys(fields || {}).forEach(function (k) {
            [].concat(fields[k]).forEach(function (v) { body.append(k, v == null ? '' : v); });
        });
        return fetch(base + action, { method: 'POST', body: body }).then(answer).catch(fail);
    }
    function postJson(action, q, data) {
        return fetch(base + action + '?' + new URLSearchParams(q || {}), {
            method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(data)
        }).then(answer).catch(fail);
    }
    /** Shows an answer's message in the sidebar and the open dialog; true when it worked. */
    function say(r) {
        var ok = !!(r && r.success);
        var text = r ? (r.message || (ok ? 'Done.' : 'Failed.')) : 'No answer.';
        document.querySelectorAll('.dm-msg').forEach(function (m) { m.textContent = text; m.style.color = ok ? '#198754' : '#dc3545'; });
        return ok;
    }
    /** Runs the calls one after another while each answer succeeds, then done. */
    function seq(calls, done) {
        var i = 0;
        (function next(r) {
            if (i > 0 && !say(r)) return;
            if (i === calls.length) { if (done) done(); return; }
            calls[i++]().then(next);
        })();
    }
    function list(a) { return Array.isArray(a) ? a : []; }
    function download(name, text, type) {
        var a = document.createElement('a');
        a.href = URL.createObjectURL(new Blob([text], { type: type || 'text/plain' }));
        a.download = name;
        document.body.appendChild(a); a.click(); a.remove();
    }
    function tableById(id) { return model.tables.filter(function (t) { return t.tableID === id; })[0]; }
    function center() {
        var c = network ? network.getViewPosition() : { x: 0, y: 0 };
        return { x: Math.round(c.x), y: Math.round(c.y) };
    }
    function opts(list, sel) {
        return list.map(function (o) {
            var v = Array.isArray(o) ? o[0] : o, t = Array.isArray(o) ? o[1] : o;
            return '<option value="' + esc(v) + '"' + (String(v) === String(sel) ? ' selected' : '') + '>' + esc(t) + '</option>';
        }).join('');
    }

    // One input for field f = [key, label, kind]; kind: 'check', 'ro', 'area', 'password', a list of options, or text.
    function cell(f, v) {
        var k = f[2], a = ' data-k="' + f[0] + '"';
        if (k === 'check') return '<input type="checkbox"' + a + (v ? ' checked' : '') + '>';
        if (k === 'ro') return esc(v);
        if (k === 'area') return '<textarea' + a + ' rows="3" cols="40">' + esc(v) + '</textarea>';
        if (Array.isArray(k)) return '<select' + a + '>' + opts(k, v) + '</select>';
        return '<input' + a + (k === 'password' ? ' type="password"' : '') + ' value="' + esc(v) + '">';
    }
    function readRow(el) {
        var v = {};
        el.querySelectorAll('[data-k]').forEach(function (x) { v[x.getAttribute('data-k')] = x.type === 'checkbox' ? x.checked : x.value; });
        return v;
    }
    function form(fields, obj) {
        return fields.map(function (f) {
            return '<div style="margin:4px 0"><label style="display:inline-block;width:130px">' + esc(f[1]) + '</label>' + cell(f, obj[f[0]]) + '</div>';
        }).join('');
    }
    /** A row of inputs per item, buttons [label, fn(item, values, index)] on each, and an empty row to add one. Returns a reader of all rows. */
    function rows(box, fields, items, acts) {
        var btns = acts.buttons || [];
        box.innerHTML = '<table style="border-collapse:collapse;font-size:12px"><tr>' +
            fields.map(function (f) { return '<th style="text-align:left;padding:2px 4px">' + esc(f[1]) + '</th>'; }).join('') + '<th></th></tr>' +
            items.map(function (it, i) {
                return '<tr data-i="' + i + '">' + fields.map(function (f) { return '<td style="padding:2px 4px">' + cell(f, it[f[0]]) + '</td>'; }).join('') +
                    '<td style="white-space:nowrap">' + btns.map(function (b, j) { return '<button type="button" data-b="' + j + '">' + b[0] + '</button>'; }).join(' ') + '</td></tr>';
            }).join('') +
            (acts.add ? '<tr data-i="-1">' + fields.map(function (f) { return '<td style="padding:2px 4px">' + (f[2] === 'ro' ? '' : cell(f, f[2] === 'check' ? false : '')) + '</td>'; }).join('') +
                '<td><button type="button" data-b="add">Add</button></td></tr>' : '') + '</table>';
        box.onclick = function (e) {
            var b = e.target.getAttribute('data-b');
            if (b == null) return;
            var tr = e.target.closest('tr'), i = +tr.getAttribute('data-i');
            if (b === 'add') acts.add(readRow(tr)); else btns[+b][1](items[i], readRow(tr), i);
        };
        return function () {
            return [].map.call(box.querySelectorAll('tr[data-i]:not([data-i="-1"])'), function (tr) {
                return Object.assign({}, items[+tr.getAttribute('data-i')], readRow(tr));
            });
        };
    }
    /** A modal <dialog> with a title, a message line, the given html and a Close button. */
    function dialog(title, html) {
        var d = document.createElement('dialog');
        d.style.cssText = 'min-width:440px;max-width:92vw;max-height:88vh;overflow:auto;border:1px solid #ccc;border-radius:8px;font-size:13px';
        d.innerHTML = '<h3 style="margin:0 0 6px;font-size:16px">' + esc(title) + '</h3><div class="dm-msg" style="min-height:16px;font-size:12px"></div>' +
            '<div class="dm-body">' + html + '</div><p style="text-align:right;margin:10px 0 0"><button type="button" class="dm-close">Close</button></p>';
        document.body.appendChild(d);
        d.querySelector('.dm-close').onclick = function () { d.close(); };
        d.addEventListener('close', function () { d.remove(); });
        d.showModal();
        return d;
    }
    function onAct(el, map) {
        el.addEventListener('click', function (e) {
            var a = e.target.getAttribute('data-a');
            if (a && map[a]) map[a](e);
        });
    }

    // ------------------------------------------------------------ model, diagram and sidebar

    function load() {
        return get('GetDiagram', { projectId: pid }).then(function (d) {
            if (!d || !d.tables) { say(d); return; }
            model = d;
            return Promise.all([get('GetViews', { projectId: pid }), get('GetGroups', { projectId: pid })]).then(function (a) {
                views = list(a[0]); groups = list(a[1]);
                draw();
                renderSidebar();
                $id('dmModelInfo').textContent = model.projectName + ' (' + model.dbTypeName + ')';
                return loadProjects();
            });
        });
    }

    function tableLabel(t) {
        return '<b>' + esc(t.schemaName + '.' + t.tableName) + '</b>\n' + t.columns.map(function (c) {
            return (c.isPrimaryKey ? 'PK ' : c.isForeignKey ? 'FK ' : '   ') + esc(c.columnName) + ' : ' + esc(c.dataType) + (c.isNullable ? '' : ' *');
        }).join('\n');
    }

    function draw() {
        var n = model.tables.map(function (t) {
            return {
                id: t.tableID, label: tableLabel(t), x: t.x_Position, y: t.y_Position, shape: 'box',
                font: { multi: 'html', face: 'monospace', align: 'left', size: 12 }, color: { background: '#ffffff', border: '#6666ff' },
                widthConstraint: t.boxWidth ? { minimum: t.boxWidth } : false
            };
        });
        model.comments.forEach(function (c) {
            n.push({ id: 'c' + c.commentID, label: c.commentText, x: c.x_Position, y: c.y_Position, shape: 'box',
                color: { background: '#fffde7', border: '#d4c44f' }, widthConstraint: { maximum: c.boxWidth || 200 } });
        });
        views.forEach(function (v) {
            n.push({ id: 'v' + v.viewID, label: 'VIEW ' + v.schemaName + '.' + v.viewName, x: v.x_Position, y: v.y_Position, shape: 'box',
                color: { background: '#eef7ee', border: '#33aa33' }, shapeProperties: { borderDashes: [4, 3] } });
        });
        // One edge per foreign key: a composite key has a row per column pair.
        var seen = {}, e = [];
        model.relationships.forEach(function (r) {
            var k = r.primaryTableID + '-' + r.foreignTableID + '-' + (r.constraintName || r.relID);
            if (seen[k]) return;
            seen[k] = 1;
            e.push({ id: r.relID, from: r.foreignTableID, to: r.primaryTableID, arrows: 'to', dashes: !r.isIdentifying,
                label: r.cardinality + (r.constraintName ? '\n' + r.constraintName : ''), font: { size: 10 } });
        });
        var view = network && nodes.length ? { position: network.getViewPosition(), scale: network.getScale() } : null;
        if (network) network.destroy();
        nodes = new vis.DataSet(n);
        network = new vis.Network($id('modelerCanvas'), { nodes: nodes, edges: new vis.DataSet(e) }, {
            physics: false, interaction: { multiselect: true, dragNodes: mode === 'edit' }, edges: { smooth: { type: 'cubicBezier' } }
        });
        if (view) network.moveTo(view);
        network.on('click', onClick);
        network.on('doubleClick', function (p) { if (p.nodes.length) openNode(p.nodes[0]); });
        network.on('beforeDrawing', function (ctx) {
            groups.forEach(function (g) {
                ctx.globalAlpha = 0.15; ctx.fillStyle = g.colorHex || '#888888'; ctx.fillRect(g.x, g.y, g.width, g.height);
                ctx.globalAlpha = 1; ctx.fillStyle = '#333333'; ctx.font = '13px sans-serif'; ctx.fillText(g.label, g.x + 6, g.y + 16);
            });
        });
    }

    function renderSidebar() {
        if (!model) return;
        var f = $id('schemaFilter'), cur = f.value;
        var schemas = model.tables.map(function (t) { return t.schemaName; }).filter(function (s, i, a) { return a.indexOf(s) === i; }).sort();
        f.innerHTML = '<option value="">All</option>' + opts(schemas, cur);
        $id('tableList').innerHTML = model.tables.filter(function (t) { return !f.value || t.schemaName === f.value; }).map(function (t) {
            return '<div class="table-item" data-t="' + t.tableID + '"><i class="fa-solid fa-chevron-right">&#9656;</i><span style="flex:1">' +
                esc(t.schemaName + '.' + t.tableName) + '</span><button type="button" class="btn btn-sm" data-edit="' + t.tableID + '" title="Edit table">&#9998;</button></div>' +
                '<div class="col-list">' + t.columns.map(function (c) {
                    return '<div class="col-item">' + (c.isPrimaryKey ? '<span class="pk">PK</span>' : '') + (c.isForeignKey ? '<span class="fk">FK</span>' : '') +
                        '<span>' + esc(c.columnName) + '</span><span style="color:#999">' + esc(c.dataType) + '</span>' + (c.isNullable ? '' : '<span class="mand">*</span>') + '</div>';
                }).join('') + '</div>';
        }).join('') || '<div style="padding:10px;color:#888;font-size:12px">No tables yet.</div>';
    }

    function onSidebarClick(e) {
        var edit = e.target.closest('[data-edit]');
        if (edit) { tableDialog(+edit.getAttribute('data-edit')); return; }
        var item = e.target.closest('.table-item');
        if (!item) return;
        var open = item.querySelector('i').classList.toggle('expanded');
        item.nextElementSibling.style.display = open ? 'block' : 'none';
        var id = +item.getAttribute('data-t');
        network.selectNodes([id]);
        network.focus(id, { animation: true });
    }

    function onClick(p) {
        closePopup();
        if (mode === 'create') {
            var id = p.nodes[0];
            if (typeof id !== 'number') return;
            if (!linkFrom) {
                linkFrom = id;
                $id('editHint').textContent = 'Parent ' + tableById(id).tableName + ': now click the child table';
                return;
            }
            var parent = linkFrom;
            linkFrom = null;
            $id('editHint').textContent = 'Click nodes to link';
            post('AddRelationship', { projectId: pid, primaryTableId: parent, foreignTableId: id, isIdentifying: false })
                .then(function (r) { if (say(r)) load(); });
        } else if (!p.nodes.length && p.edges.length) relPopup(p.edges[0], p.pointer.DOM);
    }

    function openNode(id) {
        if (typeof id === 'number') { tableDialog(id); return; }
        if (id[0] === 'v') { viewsDialog(); return; }
        var c = model.comments.filter(function (x) { return 'c' + x.commentID === id; })[0], pos = network.getPositions([id])[id];
        var text = prompt('Comment text (empty deletes the comment):', c.commentText);
        if (text == null) return;
        if (text === '') post('DeleteComment', { commentId: c.commentID }).then(function (r) { if (say(r)) load(); });
        else post('UpdateComment', { commentId: c.commentID, text: text, x: Math.round(pos.x), y: Math.round(pos.y), width: c.boxWidth, height: c.boxHeight })
            .then(function (r) { if (say(r)) load(); });
    }

    // ------------------------------------------------------------ toolbar jobs

    function addTable() {
        var name = prompt('New table name (schema.table or table):', 'NewTable');
        if (name == null) return;
        // Placed below the drawn tables, in the middle of the view.
        var dot = name.indexOf('.'), c = center();
        model.tables.forEach(function (t) { c.y = Math.max(c.y, Math.round(network.getBoundingBox(t.tableID).bottom) + 120); });
        post('AddTable', { projectId: pid, schemaName: dot > 0 ? name.slice(0, dot) : '', tableName: dot > 0 ? name.slice(dot + 1) : name, x: c.x, y: c.y })
            .then(function (r) { if (say(r)) load().then(function () { tableDialog(r.id); }); });
    }

    function setMode(m) {
        mode = m;
        linkFrom = null;
        $id('modeEdit').classList.toggle('active', m === 'edit');
        $id('modeCreate').classList.toggle('active', m === 'create');
        $id('editPopup').style.display = m === 'create' ? '' : 'none';
        $id('editHint').textContent = 'Click nodes to link';
        if (network) network.setOptions({ interaction: { dragNodes: m === 'edit' } });
    }

    /** Lays the tables out in rows, left to right by name, on the client only (Save keeps it). */
    function autoArrange() {
        if (!model) return;
        var ts = model.tables.slice().sort(function (a, b) { return (a.schemaName + a.tableName).localeCompare(b.schemaName + b.tableName); });
        var perRow = Math.min(6, Math.max(3, Math.ceil(Math.sqrt(ts.length)))), y = 0, rowH = 0;
        ts.forEach(function (t, i) {
            if (i && i % perRow === 0) { y += rowH + 60; rowH = 0; }
            var box = network.getBoundingBox(t.tableID), h = box.bottom - box.top;
            network.moveNode(t.tableID, (i % perRow) * 320, y + h / 2);
            rowH = Math.max(rowH, h);
        });
        network.fit();
    }

    function saveLayout() {
        if (!model) return;
        var pos = network.getPositions(), calls = [];
        var tables = model.tables.map(function (t) { return { tableId: t.tableID, x: Math.round(pos[t.tableID].x), y: Math.round(pos[t.tableID].y) }; });
        calls.push(function () { return postJson('SaveLayout', { projectId: pid }, tables); });
        model.comments.forEach(function (c) {
            var p = pos['c' + c.commentID];
            calls.push(function () {
                return post('UpdateComment', { commentId: c.commentID, text: c.commentText, x: Math.round(p.x), y: Math.round(p.y), width: c.boxWidth, height: c.boxHeight });
            });
        });
        views.forEach(function (v) {
            var p = pos['v' + v.viewID];
            calls.push(function () { return post('UpdateViewPosition', { viewId: v.viewID, x: Math.round(p.x), y: Math.round(p.y) }); });
        });
        seq(calls, function () { say({ success: true, message: 'Layout saved.' }); load(); });
    }

    // ------------------------------------------------------------ relationship popup

    function closePopup() { var p = $id('dmRelPopup'); if (p) p.remove(); }

    function relPopup(relId, pos) {
        get('GetRelationship', { relId: relId }).then(function (r) {
            if (!r || !r.relID) { say(r || { message: 'The relationship could not be read.' }); return; }
            var colOpts = function (cols) { return cols.map(function (c) { return [c.columnID, c.columnName + ' ' + c.dataType]; }); };
            var pairRow = function (p) {
                return '<div class="dm-pair" style="border-top:1px dashed #d4c44f;padding-top:3px"><select data-p="p">' + opts(colOpts(r.primaryColumns), p.primaryColumnID) +
                    '</select><select data-p="f">' + opts([[0, '(new column)']].concat(colOpts(r.foreignColumns)), p.foreignColumnID) +
                    '</select><input data-p="n" placeholder="new child column" value=""> <button type="button" data-a="rm">&times;</button></div>';
            };
            var el = document.createElement('div');
            el.className = 'edge-label-popup';
            el.id = 'dmRelPopup';
            el.style.cssText = 'position:absolute;z-index:20;left:' + pos.x + 'px;top:' + pos.y + 'px';
            el.innerHTML = '<b>' + esc(r.primaryTableName) + ' &rarr; ' + esc(r.foreignTableName) + '</b><div class="dm-msg"></div>' +
                '<select data-k="cardinality">' + opts(CARDS, r.cardinality) + '</select>' +
                '<select data-k="isIdentifying">' + opts([['false', 'Non-identifying'], ['true', 'Identifying']], String(r.isIdentifying)) + '</select>' +
                '<input data-k="constraintName" placeholder="constraint name" value="' + esc(r.constraintName) + '">' +
                '<div class="dm-pairs">' + r.pairs.map(pairRow).join('') + '</div>' +
                '<div style="margin-top:4px"><button type="button" data-a="pair">+ pair</button> <button type="button" data-a="save">Save</button> ' +
                '<button type="button" data-a="del">Delete</button> <button type="button" data-a="close">&#10005;</button></div>';
            $id('modelerCanvas').parentNode.appendChild(el);
            onAct(el, {
                pair: function () { el.querySelector('.dm-pairs').insertAdjacentHTML('beforeend', pairRow({})); },
                rm: function (e) { e.target.parentNode.remove(); },
                close: closePopup,
                del: function () {
                    if (confirm('Delete relationship ' + (r.constraintName || '') + '?'))
                        post('DeleteRelationship', { relId: relId }).then(function (x) { if (say(x)) { closePopup(); load(); } });
                },
                save: function () {
                    var v = readRow(el);
                    postJson('SaveRelationship', {}, {
                        relId: relId, projectId: pid, primaryTableId: r.primaryTableID, foreignTableId: r.foreignTableID,
                        isIdentifying: v.isIdentifying === 'true', cardinality: v.cardinality, constraintName: v.constraintName,
                        pairs: [].map.call(el.querySelectorAll('.dm-pair'), function (d) {
                            return { primaryColumnID: +d.querySelector('[data-p=p]').value, foreignColumnID: +d.querySelector('[data-p=f]').value, newColumnName: d.querySelector('[data-p=n]').value };
                        })
                    }).then(function (x) { if (say(x)) { closePopup(); load(); } });
                }
            });
        });
    }

    // ------------------------------------------------------------ table and columns

    function tableDialog(id) {
        var t = tableById(id);
        if (!t) return;
        Promise.all([get('GetTableDefinition', { tableId: id }), get('GetDomains', { projectId: pid })]).then(function (a) {
            var def = a[0] || { definition: '', columns: [] }, domains = list(a[1]);
            var d = dialog('Table ' + t.schemaName + '.' + t.tableName,
                form([['schemaName', 'Schema'], ['tableName', 'Name'], ['definition', 'Description', 'area']], { schemaName: t.schemaName, tableName: t.tableName, definition: def.definition }) +
                '<button type="button" data-a="save">Save table</button> <button type="button" data-a="design">Indexes and checks&hellip;</button> ' +
                '<button type="button" data-a="del">Delete table</button><h4 style="font-size:14px">Columns</h4><div class="dm-cols"></div>' +
                '<datalist id="dmDomainList">' + opts(domains.map(function (x) { return x.domainName; })) + '</datalist>' +
                '<div style="font-size:11px;color:#888">A type that names a domain takes the domain\'s type and default.</div>');
            var refresh = function () { load().then(function () { d.close(); tableDialog(id); }); };
            var cols = t.columns.map(function (c) {
                var cd = list(def.columns).filter(function (x) { return x.columnID === c.columnID; })[0];
                return Object.assign({ description: cd ? cd.description : '' }, c);
            });
            rows(d.querySelector('.dm-cols'), [['columnName', 'Name'], ['dataType', 'Type'], ['isPrimaryKey', 'PK', 'check'], ['isForeignKey', 'FK', 'check'],
                ['isNullable', 'Null', 'check'], ['description', 'Description']], cols, {
                buttons: [
                    ['Save', function (c, v) {
                        seq([
                            function () { return post('UpdateColumn', { columnId: c.columnID, columnName: v.columnName, dataType: v.dataType, isPk: v.isPrimaryKey, isNullable: v.isNullable }); },
                            function () { return post('SetColumnFlags', { columnId: c.columnID, isPk: v.isPrimaryKey, isFk: v.isForeignKey, isNullable: v.isNullable }); },
                            function () { return post('SetColumnDomain', { columnId: c.columnID, typedValue: v.dataType }); },
                            function () { return post('SetColumnDefinition', { columnId: c.columnID, definition: v.description }); }
                        ], refresh);
                    }],
                    ['Default', function (c) {
                        var v = prompt('Default value of ' + c.columnName + ':', '');
                        if (v != null) post('SetColumnDefault', { columnId: c.columnID, defaultValue: v }).then(say);
                    }],
                    ['&times;', function (c) {
                        if (confirm('Delete column ' + c.columnName + '?')) post('DeleteColumn', { columnId: c.columnID }).then(function (r) { if (say(r)) refresh(); });
                    }]
                ],
                add: function (v) {
                    post('AddColumn', { tableId: id, columnName: v.columnName, dataType: v.dataType, isPk: v.isPrimaryKey, isNullable: v.isNullable })
                        .then(function (r) { if (say(r)) refresh(); });
                }
            });
            d.querySelectorAll('.dm-cols [data-k=dataType]').forEach(function (x) { x.setAttribute('list', 'dmDomainList'); });
            onAct(d, {
                save: function () {
                    var v = { schemaName: d.querySelector('[data-k=schemaName]').value, tableName: d.querySelector('[data-k=tableName]').value, definition: d.querySelector('[data-k=definition]').value };
                    seq([
                        function () { return post('UpdateTable', { tableId: id, schemaName: v.schemaName, tableName: v.tableName }); },
                        function () { return post('SetTableDefinition', { tableId: id, definition: v.definition }); }
                    ], refresh);
                },
                design: function () { d.close(); designDialog(id); },
                del: function () {
                    if (confirm('Delete table ' + t.tableName + '?')) post('DeleteTable', { tableId: id }).then(function (r) { if (say(r)) { d.close(); load(); } });
                }
            });
        });
    }

    /** The whole table design (columns, indexes, checks) in one form, saved with SaveTableDesign. */
    function designDialog(id) {
        get('GetTableDesign', { tableId: id }).then(function (t) {
            if (!t || !t.tableID) { say(t || { message: 'The table design could not be read.' }); return; }
            var d = dialog('Design ' + t.schemaName + '.' + t.tableName,
                form([['schemaName', 'Schema'], ['tableName', 'Name'], ['description', 'Description', 'area']], t) +
                '<h4 style="font-size:14px">Columns</h4><div class="g-columns"></div><h4 style="font-size:14px">Indexes</h4><div class="g-indexes"></div>' +
                '<h4 style="font-size:14px">Checks</h4><div class="g-checks"></div><h4 style="font-size:14px">Relationships</h4>' +
                list(t.relationships).map(function (r) { return '<div>' + esc(r.direction + ': ' + r.otherTable + ' ' + r.constraintName + ' (' + r.columns + ')') + '</div>'; }).join('') +
                '<p><button type="button" data-a="save">Save design</button></p>');
            var readers = {};
            var grid = function (key, fields, blank) {
                readers[key] = rows(d.querySelector('.g-' + key), fields, t[key], {
                    buttons: [['&times;', function (it, v, i) { t[key] = readers[key](); t[key].splice(i, 1); grid(key, fields, blank); }]],
                    add: function (v) { t[key] = readers[key](); t[key].push(Object.assign({}, blank, v)); grid(key, fields, blank); }
                });
            };
            grid('columns', [['columnName', 'Name'], ['dataType', 'Type'], ['isPrimaryKey', 'PK', 'check'], ['isNullable', 'Null', 'check'],
                ['isIdentity', 'Identity', 'check'], ['defaultValue', 'Default'], ['description', 'Description']], { columnID: 0 });
            grid('indexes', [['indexName', 'Name'], ['isUnique', 'Unique', 'check'], ['columnList', 'Columns (a, b DESC)']], { indexID: 0 });
            grid('checks', [['checkName', 'Name'], ['expression', 'Expression']], { checkID: 0 });
            onAct(d, {
                save: function () {
                    postJson('SaveTableDesign', {}, {
                        tableId: id, schemaName: d.querySelector('[data-k=schemaName]').value, tableName: d.querySelector('[data-k=tableName]').value,
                        definition: d.querySelector('[data-k=description]').value,
                        columns: readers.columns(), indexes: readers.indexes(), checks: readers.checks()
                    }).then(function (r) { if (say(r)) load(); });
                }
            });
        });
    }

    // ------------------------------------------------------------ import from a database

    function importFromDB(projectId) {
        var target = projectId || pid;
        var d = dialog('Import from database',
            form([['dbType', 'Engine', ENGINE_OPTS], ['host', 'Host'], ['port', 'Port'], ['serviceName', 'Service name (Oracle)'],
                ['authMode', 'Authentication', [['Sql', 'User and password'], ['Windows', 'Windows (SQL Server)']]], ['userId', 'User'],
                ['password', 'Password', 'password'], ['sslMode', 'SSL', ['Default', 'Disable', 'Prefer', 'Require', 'VerifyFull']]],
                { dbType: 'SqlServer', host: 'localhost', port: 1433, authMode: 'Sql', sslMode: 'Default' }) +
            '<p><button type="button" data-a="list">List databases</button></p>' +
            '<div><label style="display:inline-block;width:130px">Database</label><select data-k="database"></select></div>' +
            '<p style="font-size:11px;color:#888">Importing replaces the tables, relationships and views of this model.</p>' +
            '<p><button type="button" data-a="go">Import</button></p>');
        d.querySelector('[data-k=dbType]').onchange = function () {
            d.querySelector('[data-k=port]').value = ENGINES.filter(function (e) { return e[0] === this.value; }, this)[0][2];
        };
        onAct(d, {
            list: function () {
                post('ListDatabases', readRow(d)).then(function (r) {
                    say(r);
                    d.querySelector('[data-k=database]').innerHTML = opts(r ? list(r.databases) : []);
                });
            },
            go: function () {
                var v = readRow(d);
                if (!v.database) { say({ message: 'List the databases and pick one.' }); return; }
                v.projectId = target;
                say({ success: true, message: 'Importing...' });
                post('ReverseEngineer', v).then(function (r) { if (say(r)) { d.close(); load().then(function () { network.fit(); }); } });
            }
        });
    }

    // ------------------------------------------------------------ models

    function loadProjects() {
        return get('ListProjects').then(function (ps) {
            projects = list(ps);
            $id('dmProject').innerHTML = opts(projects.map(function (p) { return [p.projectID, p.projectName + ' (' + p.tableCount + ')']; }), pid);
        });
    }
    function open(id) { location.href = base + 'Index?projectId=' + id; }

    function selectedBox() {
        var ids = network.getSelectedNodes(), b = null;
        ids.forEach(function (id) {
            var x = network.getBoundingBox(id);
            b = b ? { left: Math.min(b.left, x.left), top: Math.min(b.top, x.top), right: Math.max(b.right, x.right), bottom: Math.max(b.bottom, x.bottom) } : x;
        });
        var c = center();
        b = b || { left: c.x - 200, top: c.y - 150, right: c.x + 200, bottom: c.y + 150 };
        return { x: Math.round(b.left - 20), y: Math.round(b.top - 30), width: Math.round(b.right - b.left + 40), height: Math.round(b.bottom - b.top + 50) };
    }

    /** A dialog listing what get(action) returns as rows. */
    function listDialog(title, action, fields, acts, extra) {
        return get(action, { projectId: pid }).then(function (items) {
            var d = dialog(title, (extra || '') + '<div class="dm-rows"></div>');
            rows(d.querySelector('.dm-rows'), fields, list(items), acts(d));
            return d;
        });
    }
    function reopen(d, fn) { return function (r) { if (say(r)) { d.close(); load().then(fn); } }; }

    function groupsDialog() {
        listDialog('Groups', 'GetGroups', [['label', 'Label'], ['colorHex', 'Colour']], function (d) {
            return {
                buttons: [
                    ['Save', function (g, v) { post('UpdateGroup', { groupId: g.groupID, label: v.label, colorHex: v.colorHex }).then(reopen(d, groupsDialog)); }],
                    ['Fit to selection', function (g) { post('UpdateGroupBounds', Object.assign({ groupId: g.groupID }, selectedBox())).then(reopen(d, groupsDialog)); }],
                    ['&times;', function (g) { post('DeleteGroup', { groupId: g.groupID }).then(reopen(d, groupsDialog)); }]
                ],
                add: function (v) { post('AddGroup', Object.assign({ projectId: pid, label: v.label, colorHex: v.colorHex || '#6666ff' }, selectedBox())).then(reopen(d, groupsDialog)); }
            };
        }, '<p style="font-size:11px;color:#888">A new group, or Fit to selection, spans the selected tables.</p>');
    }

    function showArea(ids) {
        nodes.update(model.tables.map(function (t) { return { id: t.tableID, hidden: !!ids && ids.indexOf(t.tableID) < 0 }; }));
    }
    function areasDialog() {
        listDialog('Subject areas', 'GetSubjectAreas', [['areaName', 'Name'], ['tableCount', 'Tables', 'ro']], function (d) {
            return {
                buttons: [
                    ['Save', function (a, v) { post('RenameSubjectArea', { areaId: a.areaID, areaName: v.areaName }).then(reopen(d, areasDialog)); }],
                    ['Tables', function (a) { d.close(); areaTables(a); }],
                    ['Show', function (a) { get('GetAreaTables', { areaId: a.areaID }).then(function (ids) { showArea(list(ids)); d.close(); }); }],
                    ['&times;', function (a) { post('DeleteSubjectArea', { areaId: a.areaID }).then(reopen(d, areasDialog)); }]
                ],
                add: function (v) { post('AddSubjectArea', { projectId: pid, areaName: v.areaName }).then(reopen(d, areasDialog)); }
            };
        }, '<p><button type="button" class="dm-all">Show all tables</button></p>').then(function (d) {
            d.querySelector('.dm-all').onclick = function () { showArea(null); d.close(); };
        });
    }
    function areaTables(a) {
        get('GetAreaTables', { areaId: a.areaID }).then(function (ids) {
            ids = list(ids);
            var d = dialog('Tables of ' + a.areaName, model.tables.map(function (t) {
                return '<div><label><input type="checkbox" value="' + t.tableID + '"' + (ids.indexOf(t.tableID) >= 0 ? ' checked' : '') + '> ' + esc(t.schemaName + '.' + t.tableName) + '</label></div>';
            }).join('') + '<p><button type="button" data-a="save">Save</button></p>');
            onAct(d, {
                save: function () {
                    var sel = [].map.call(d.querySelectorAll('input:checked'), function (x) { return x.value; });
                    post('SetAreaTables', { areaId: a.areaID, tableIds: sel }).then(reopen(d, areasDialog));
                }
            });
        });
    }

    function domainsDialog() {
        listDialog('Domains', 'GetDomains', [['domainName', 'Name'], ['dataType', 'Type'], ['defaultValue', 'Default'], ['description', 'Description'], ['usedBy', 'Used by', 'ro']], function (d) {
            return {
                buttons: [
                    ['Save', function (x, v) { post('UpdateDomain', Object.assign({ domainId: x.domainID }, v)).then(reopen(d, domainsDialog)); }],
                    ['&times;', function (x) { post('DeleteDomain', { domainId: x.domainID }).then(reopen(d, domainsDialog)); }]
                ],
                add: function (v) { post('AddDomain', Object.assign({ projectId: pid }, v)).then(reopen(d, domainsDialog)); }
            };
        });
    }

    function viewsDialog() {
        listDialog('Views', 'GetViews', [['schemaName', 'Schema'], ['viewName', 'Name'], ['definition', 'SELECT', 'area']], function (d) {
            return {
                buttons: [
                    ['Save', function (x, v) { post('UpdateView', Object.assign({ viewId: x.viewID }, v)).then(reopen(d, viewsDialog)); }],
                    ['&times;', function (x) { post('DeleteView', { viewId: x.viewID }).then(reopen(d, viewsDialog)); }]
                ],
                add: function (v) { post('AddView', Object.assign({ projectId: pid }, v, center())).then(reopen(d, viewsDialog)); }
            };
        });
    }

    function checkpointsDialog() {
        listDialog('Checkpoints', 'GetCheckpoints', [['label', 'Label'], ['createdBy', 'By', 'ro'], ['createdDate', 'Date', 'ro'], ['sizeKB', 'KB', 'ro']], function (d) {
            return {
                buttons: [
                    ['Restore', function (x) { if (confirm('Replace the model with checkpoint ' + x.label + '?')) post('RestoreCheckpoint', { checkpointId: x.checkpointID }).then(reopen(d, checkpointsDialog)); }],
                    ['&times;', function (x) { post('DeleteCheckpoint', { checkpointId: x.checkpointID }).then(reopen(d, checkpointsDialog)); }]
                ],
                add: function (v) { post('SaveCheckpoint', { projectId: pid, label: v.label }).then(reopen(d, checkpointsDialog)); }
            };
        });
    }

    function snapshotDialog() {
        var key = 'dm-snapshot-' + pid;
        var d = dialog('Snapshot', '<p><button type="button" data-a="take">Take snapshot</button> <button type="button" data-a="restore">Restore this snapshot</button></p>' +
            '<textarea class="dm-snap" rows="12" cols="80" placeholder="snapshot JSON">' + esc(localStorage.getItem(key) || '') + '</textarea>');
        var box = d.querySelector('.dm-snap');
        onAct(d, {
            take: function () {
                get('SnapshotProject', { projectId: pid }).then(function (r) { if (say(r)) { box.value = r.json; localStorage.setItem(key, r.json); } });
            },
            restore: function () {
                if (confirm('Replace the model with this snapshot?')) post('RestoreProject', { projectId: pid, json: box.value }).then(function (r) { if (say(r)) load(); });
            }
        });
    }

    function ddlExportDialog() {
        var d = dialog('Export DDL', form([['dialect', 'Engine', ENGINE_OPTS], ['dropIfExists', 'Drop if exists', 'check'], ['includeSchema', 'Schemas', 'check'],
            ['includeComments', 'Comments', 'check'], ['includeViews', 'Views', 'check']], { dialect: model.dbType, includeSchema: true, includeComments: true, includeViews: true }) +
            '<p><button type="button" data-a="go">Generate</button> <button type="button" data-a="save">Download</button></p><textarea class="dm-ddl" rows="16" cols="90"></textarea>');
        onAct(d, {
            go: function () {
                var v = readRow(d);
                v.projectId = pid;
                get('ExportDdl', v).then(function (r) { if (say(r)) d.querySelector('.dm-ddl').value = r.script; });
            },
            save: function () { download(model.projectName + '.sql', d.querySelector('.dm-ddl').value); }
        });
    }

    function ddlImportDialog() {
        var d = dialog('Import DDL', '<textarea data-k="ddl" rows="14" cols="80" placeholder="CREATE TABLE ..."></textarea>' +
            '<div><label><input type="checkbox" data-k="replaceExisting"> Replace the model\'s tables</label></div><p><button type="button" data-a="go">Import</button></p>');
        onAct(d, {
            go: function () {
                var v = readRow(d);
                v.projectId = pid;
                post('ImportDdl', v).then(function (r) { if (say(r)) load(); });
            }
        });
    }

    function issuesDialog(title, items, line) {
        dialog(title, items.length ? items.map(function (i) { return '<div style="padding:2px 0">' + esc(line(i)) + '</div>'; }).join('') : 'No issues found.');
    }

    function compareDialog() {
        var others = projects.filter(function (p) { return p.projectID !== pid; }).map(function (p) { return [p.projectID, p.projectName]; });
        var d = dialog('Compare and merge with another model', form([['other', 'Other model', others], ['direction', 'Merge',
            [['leftToRight', 'this model into the other'], ['rightToLeft', 'the other model into this']]], ['applyDeletes', 'Apply deletes', 'check']], {}) +
            '<p><button type="button" data-a="cmp">Compare</button> <button type="button" data-a="merge">Merge</button></p><div class="dm-diff"></div>');
        onAct(d, {
            cmp: function () {
                get('CompareModels', { leftProjectId: pid, rightProjectId: readRow(d).other }).then(function (r) {
                    if (!say(r)) return;
                    d.querySelector('.dm-diff').innerHTML = '<div><b>' + esc(r.leftName) + '</b> vs <b>' + esc(r.rightName) + '</b></div>' + r.tables.map(function (t) {
                        return '<div>' + esc(t.schema + '.' + t.name + ': ' + t.status) + '</div>' + t.columns.filter(function (c) { return c.status !== 'same'; }).map(function (c) {
                            return '<div style="padding-left:16px;color:#666">' + esc(c.name + ': ' + c.status + ' ' + (c.leftType || '') + ' / ' + (c.rightType || '') + ' ' + (c.detail || '')) + '</div>';
                        }).join('');
                    }).join('');
                });
            },
            merge: function () {
                var v = readRow(d);
                if (confirm('Merge the models?'))
                    post('MergeModels', { leftProjectId: pid, rightProjectId: v.other, direction: v.direction, applyDeletes: v.applyDeletes }).then(function (r) { if (say(r)) load(); });
            }
        });
    }

    function namingDialog() {
        get('GetNamingRules', { projectId: pid }).then(function (rules) {
            var d = dialog('Naming rules', form([['tableCase', 'Table names', CASES], ['columnCase', 'Column names', CASES], ['tablePrefix', 'Table prefix'],
                ['viewPrefix', 'View prefix'], ['indexPrefix', 'Index prefix'], ['fkPrefix', 'Foreign key prefix'], ['disallowSpaces', 'No spaces', 'check'],
                ['maxLen', 'Longest name']], rules || {}) +
                '<p><button type="button" data-a="save">Save rules</button> <button type="button" data-a="check">Check model</button> ' +
                '<button type="button" data-a="fix">Apply fixes</button></p><div class="dm-issues"></div>');
            onAct(d, {
                save: function () { post('SaveNamingRules', Object.assign({ projectId: pid }, readRow(d))).then(say); },
                check: function () {
                    get('CheckNamingRules', { projectId: pid }).then(function (r) {
                        d.querySelector('.dm-issues').innerHTML = list(r).map(function (i) {
                            return '<div>' + esc(i.objectType + ' ' + i.target + ': ' + i.issue + (i.suggestion ? ' (suggested ' + i.suggestion + ')' : '')) + '</div>';
                        }).join('') || 'All names follow the rules.';
                    });
                },
                fix: function () { post('ApplyNamingFixes', { projectId: pid }).then(function (r) { if (say(r)) load(); }); }
            });
        });
    }

    function discoverDialog() {
        get('DiscoverForeignKeys', { projectId: pid }).then(function (r) {
            if (!say(r)) return;
            var d = dialog('Discovered foreign keys', '<div class="dm-rows"></div>');
            rows(d.querySelector('.dm-rows'), [['child', 'Child', 'ro'], ['parent', 'Parent', 'ro'], ['reason', 'Why', 'ro']], r.items.map(function (i) {
                return Object.assign({ child: i.childTable + '.' + i.childColumn, parent: i.parentTable + '.' + i.parentColumn }, i);
            }), {
                buttons: [['Create', function (i) {
                    post('CreateDiscoveredFk', { projectId: pid, parentTableId: i.parentTableID, parentColumnId: i.parentColumnID, childTableId: i.childTableID, childColumnId: i.childColumnID })
                        .then(function (x) { if (say(x)) load(); });
                }]]
            });
        });
    }

    function importModelFile() {
        var d = dialog('Import model file', '<input type="file" accept=".json,application/json"> <button type="button" data-a="go">Import</button>');
        onAct(d, {
            go: function () {
                var f = d.querySelector('input[type=file]').files[0];
                if (!f) { say({ message: 'Choose a model file.' }); return; }
                f.text().then(function (json) { return post('ImportProject', { json: json }); }).then(function (r) { if (say(r)) open(r.id); });
            }
        });
    }

    var actions = {
        'New model': function () {
            var name = prompt('Name of the new model:', 'New Model');
            if (name != null) post('CreateProject', { projectName: name }).then(function (r) { if (say(r)) open(r.id); });
        },
        'Model name and engine': function () {
            var d = dialog('Model', form([['projectName', 'Name'], ['dbType', 'Engine', ENGINE_OPTS]], { projectName: model.projectName, dbType: model.dbType }) +
                '<p><button type="button" data-a="save">Save</button></p>');
            onAct(d, { save: function () { post('UpdateProject', Object.assign({ projectId: pid }, readRow(d))).then(function (r) { if (say(r)) load(); }); } });
        },
        'Delete model': function () {
            if (confirm('Delete model ' + model.projectName + ' and everything in it?'))
                post('DeleteProject', { projectId: pid }).then(function (r) { if (say(r)) location.href = base + 'Index'; });
        },
        'Add comment': function () {
            var text = prompt('Comment:', '');
            var c = center();
            if (text) post('AddComment', { projectId: pid, text: text, x: c.x, y: c.y }).then(function (r) { if (say(r)) load(); });
        },
        'Groups': groupsDialog,
        'Subject areas': areasDialog,
        'Domains': domainsDialog,
        'Views': viewsDialog,
        'Export DDL': ddlExportDialog,
        'Import DDL': ddlImportDialog,
        'Validate model': function () {
            get('ValidateModel', { projectId: pid }).then(function (r) {
                if (r) issuesDialog('Validation: ' + r.message, list(r.issues), function (i) { return i.severity + ' ' + i.target + ': ' + i.message; });
            });
        },
        'Data dictionary': function () {
            get('GenerateDataDictionary', { projectId: pid }).then(function (r) { if (say(r)) download(r.fileName, r.html, 'text/html'); });
        },
        'Discover foreign keys': discoverDialog,
        'Compare and merge': compareDialog,
        'Naming rules': namingDialog,
        'Snapshot': snapshotDialog,
        'Checkpoints': checkpointsDialog,
        'Export model file': function () {
            get('ExportProject', { projectId: pid }).then(function (r) { if (say(r)) download(r.fileName, r.json, 'application/json'); });
        },
        'Import model file': importModelFile
    };

    // ------------------------------------------------------------ start

    function start() {
        var head = document.querySelector('.sidebar-header');
        head.insertAdjacentHTML('afterbegin', '<select id="dmProject" title="Model"></select><div id="dmModelInfo" style="font-size:11px;color:#888"></div>' +
            '<div id="dmStatus" class="dm-msg" style="font-size:12px;min-height:16px"></div>');
        document.querySelector('.modeler-toolbar').insertAdjacentHTML('afterbegin', '<select id="dmMenu" class="toolbar-btn"><option value="">More&hellip;</option>' +
            opts(Object.keys(actions)) + '</select>');
        $id('dmProject').onchange = function () { open(this.value); };
        $id('dmMenu').onchange = function () { var a = actions[this.value]; this.value = ''; if (a && model) a(); };
        $id('tableList').addEventListener('click', onSidebarClick);
        setMode('edit');
        pid = parseInt(window.currentProject && window.currentProject.id, 10) || 0;
        var ready = pid ? Promise.resolve() : get('ListProjects').then(function (ps) {
            ps = list(ps);
            if (ps.length) { pid = ps[0].projectID; return; }
            return post('CreateProject', { projectName: 'New Model' }).then(function (r) { if (say(r)) pid = r.id; });
        });
        ready.then(function () {
            if (!pid) return;
            history.replaceState(null, '', base + 'Index?projectId=' + pid);
            load();
        });
    }
    document.addEventListener('DOMContentLoaded', start);

    return {
        addTable: addTable, renderSidebar: renderSidebar, importFromDB: importFromDB, setMode: setMode,
        autoArrange: autoArrange, saveLayout: saveLayout, load: load
    };
})();
