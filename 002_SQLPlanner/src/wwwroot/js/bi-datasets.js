// BI Studio: shared datasets (bi.dataset.list/get/save/delete) - a named query on a connection that
// many widgets can use - and file data sources (CSV/TSV uploaded with POST /Bi/UploadDataFile).
// A file dataset is stored with the query text #FILE#{"fileName":..,"delimiter":..,"hasHeader":..}.
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    var DELIMS = ['auto', 'comma', 'tab', 'semicolon', 'pipe'];

    BI.datasets = {
        delimiters: DELIMS,
        // Uploads a data file; resolves with its stored name.
        upload: function (file, uploadUrl) {
            var fd = new FormData();
            fd.append('file', file);
            return $.ajax({ url: uploadUrl, method: 'POST', data: fd, processData: false, contentType: false }).then(function (r) {
                if (r.error) { alert(r.error); return $.Deferred().reject().promise(); }
                return r.fileName;
            });
        },
        // ctx: { connections [{ConnectionId, Name}], uploadUrl, onChange() }
        open: function (ctx) {
            var $m = BI.dialog('Shared datasets', '<div class="ds-list"></div><hr><div class="ds-form"></div><div class="ds-preview mt-2"></div>', [], 'modal-xl');
            var $list = $m.find('.ds-list'), $form = $m.find('.ds-form'), $prev = $m.find('.ds-preview');
            function load() {
                BI.api('bi.dataset.list').done(function (list) {
                    $list.html('<table class="table table-sm"><thead><tr><th>Name</th><th>Description</th><th>Widgets</th><th>Modified</th><th></th></tr></thead><tbody>' +
                        (list || []).map(function (d) {
                            return '<tr><td>' + BI.esc(d.Name) + '</td><td>' + BI.esc(d.Description) + '</td><td>' + d.WidgetCount + '</td><td>' + BI.esc(d.ModifiedText) +
                                '</td><td class="text-end"><button type="button" class="btn btn-sm btn-outline-primary py-0 d-edit" data-id="' + d.DatasetId + '">Edit</button> ' +
                                '<button type="button" class="btn btn-sm btn-outline-danger py-0 d-del" data-id="' + d.DatasetId + '">Delete</button></td></tr>';
                        }).join('') + '</tbody></table><button type="button" class="btn btn-sm btn-outline-secondary d-new">+ Dataset</button>');
                    $list.find('.d-new').on('click', function () { form({}); });
                    $list.find('.d-edit').on('click', function () { BI.api('bi.dataset.get', { datasetId: $(this).data('id') }).done(form); });
                    $list.find('.d-del').on('click', function () {
                        BI.api('bi.dataset.delete', { datasetId: $(this).data('id') }).done(function (r) { if (r.error) alert(r.error); load(); if (ctx.onChange) ctx.onChange(); });
                    });
                });
            }
            function form(d) {
                var isFile = (d.QueryText || '').indexOf('#FILE#') === 0, src = isFile ? BI.json(d.QueryText.substring(6)) : {};
                $form.html('<div class="row g-2">' +
                    '<div class="col-md-4"><label class="form-label small">Name</label><input class="form-control form-control-sm" name="name"></div>' +
                    '<div class="col-md-5"><label class="form-label small">Description</label><input class="form-control form-control-sm" name="description"></div>' +
                    '<div class="col-md-3"><label class="form-label small">Connection</label><select class="form-select form-select-sm" name="connectionId">' +
                    BI.options([['0', '(file)']].concat(ctx.connections.map(function (c) { return [c.ConnectionId, c.Name]; })), d.ConnectionId || 0) + '</select></div>' +
                    '<div class="col-12"><label class="form-label small">SQL</label><textarea class="form-control form-control-sm font-monospace" rows="4" name="sql"></textarea></div>' +
                    '<div class="col-md-5"><label class="form-label small">or a data file (.csv .tsv .txt)</label><input type="file" class="form-control form-control-sm ds-file"></div>' +
                    '<div class="col-md-3"><label class="form-label small">Delimiter</label><select class="form-select form-select-sm ds-delim">' + BI.options(DELIMS, src.delimiter || 'auto') + '</select></div>' +
                    '<div class="col-md-2 pt-4 small"><label><input type="checkbox" class="ds-header"> Header row</label></div>' +
                    '<div class="col-12"><button type="button" class="btn btn-sm btn-outline-secondary ds-run">Preview</button> ' +
                    '<button type="button" class="btn btn-sm btn-primary ds-save">Save dataset</button> <span class="small ds-file-name"></span></div></div>');
                $form.find('[name=name]').val(d.Name || '');
                $form.find('[name=description]').val(d.Description || '');
                $form.find('[name=sql]').val(d.QueryText || '');
                $form.find('.ds-header').prop('checked', isFile ? !!src.hasHeader : true);
                function fileSql(name) {
                    return '#FILE#' + JSON.stringify({ fileName: name, delimiter: $form.find('.ds-delim').val(), hasHeader: $form.find('.ds-header').is(':checked') });
                }
                $form.find('.ds-file').on('change', function () {
                    if (!this.files.length) return;
                    BI.datasets.upload(this.files[0], ctx.uploadUrl).done(function (name) {
                        $form.find('[name=sql]').val(fileSql(name));
                        $form.find('[name=connectionId]').val('0');
                        $form.find('.ds-file-name').text('Uploaded as ' + name);
                    });
                });
                $form.find('.ds-delim, .ds-header').on('change', function () {
                    var q = $form.find('[name=sql]').val();
                    if (q.indexOf('#FILE#') === 0) $form.find('[name=sql]').val(fileSql(BI.json(q.substring(6)).fileName));
                });
                function body() {
                    return { datasetId: d.DatasetId || 0, name: $form.find('[name=name]').val(), description: $form.find('[name=description]').val(),
                        connectionId: +$form.find('[name=connectionId]').val(), sql: $form.find('[name=sql]').val() };
                }
                $form.find('.ds-run').on('click', function () {
                    var b = body();
                    BI.api('bi.widget.execute', { connectionId: b.connectionId, sql: b.sql, limit: 100 }).done(function (res) { BI.render($prev, { WidgetType: 'table' }, res); });
                });
                $form.find('.ds-save').on('click', function () {
                    BI.api('bi.dataset.save', body()).done(function (r) {
                        if (r.error) { alert(r.error); return; }
                        d.DatasetId = r.datasetId;
                        load();
                        if (ctx.onChange) ctx.onChange();
                    });
                });
            }
            load();
        }
    };
})(window.BI, jQuery);
