// BI Studio: notes pinned to chart points (bi.notes.list/save/delete, share.notes). A note's Label
// is the point's label; the chart's tooltip shows it (bi-look.js) and the widget lists the notes
// of its own points under the chart, with a form to add one where the page may write notes.
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    BI.insight = {
        // ops: { save({label, text, allReports}), del(id) } - both optional; each returns a jqXHR.
        panel: function ($el, labels, notes, ops) {
            if (!labels || !labels.length) return;
            ops = ops || {};
            var mine = (notes || []).filter(function (n) { return labels.indexOf(n.Label) >= 0; });
            if (!mine.length && !ops.save) return;
            var $p = $('<div class="bis-notes"></div>').appendTo($el);
            mine.forEach(function (n) {
                var $n = $('<div class="bis-note"><span class="bi bi-pin-angle-fill"></span> <b></b>: <span class="t"></span> <small class="text-muted"></small></div>').appendTo($p);
                $n.find('b').text(n.Label); $n.find('.t').text(n.Text); $n.find('small').text('- ' + (n.CreatedBy || ''));
                if (ops.del) $('<a href="#" class="ms-1 text-danger" title="Delete note">&times;</a>').appendTo($n)
                    .on('click', function (e) { e.preventDefault(); if (confirm('Delete this note?')) ops.del(n.Id); });
            });
            if (!ops.save) return;
            var $add = $('<a href="#" class="small">+ note</a>').appendTo($p);
            $add.on('click', function (e) {
                e.preventDefault();
                $add.hide();
                var $f = $('<div class="bis-note-form input-group input-group-sm mt-1">' +
                    '<select class="form-select">' + BI.options(labels) + '</select>' +
                    '<input class="form-control" maxlength="500" placeholder="Note text" />' +
                    '<span class="input-group-text"><input type="checkbox" class="form-check-input mt-0" title="Show on every report" />&nbsp;all</span>' +
                    '<button class="btn btn-primary" type="button">Save</button></div>').appendTo($p);
                $f.find('button').on('click', function () {
                    ops.save({ label: $f.find('select').val(), text: $f.find('input.form-control').val(), allReports: $f.find(':checkbox').is(':checked') });
                });
            });
        }
    };
})(window.BI, jQuery);
